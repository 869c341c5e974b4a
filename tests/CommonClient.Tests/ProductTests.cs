using System;
using System.IO;
using Common.Client;
using Common.Client.Models;
using Xunit;

namespace CommonClient.Tests
{
    public class PasswordTests
    {
        [Fact]
        public void PasswordsUseOnlyUnambiguousCharacters()
        {
            Assert.Matches("^[A-HKMNP-Z1-9]{200}$", Password.Generate(200));
            Assert.Equal(4, Password.Generate().Length);
            Assert.Equal("", Password.Generate(0));
        }

        [Fact]
        public void SharerPasswordIsGeneratedOnceAtTheCustomizedLength()
        {
            var password = SharerCredentials.MyPassword;
            Assert.Matches("^[A-HKMNP-Z1-9]{" + SharerCredentials.PasswordLength + "}$", password);
            Assert.Equal(password, SharerCredentials.MyPassword);
        }
    }

    [Collection("Process state")]
    public class ProductTests
    {
        [Fact]
        public void CurrentVersionComesFromTheVersionFileBesideTheApp()
        {
            Assert.Equal("0.0.0.0", Product.CurrentVersion);
            var file = Path.Combine(Directory.GetCurrentDirectory(), "RemoteSupport-version.txt");
            File.WriteAllText(file, "3.2.1.0\r\n");
            try
            {
                Assert.Equal("3.2.1.0", Product.CurrentVersion);
            }
            finally
            {
                File.Delete(file);
            }
        }

        // Against the downloads host that test.sh starts (REMOTESUPPORT_DOWNLOADS_HOST, the API stand-in)
        [Fact]
        public void IsUpdateNeededComparesTheVersionFileWithTheLatestVersion()
        {
            var latest = Product.LatestVersionAvailable;
            var file = Path.Combine(Directory.GetCurrentDirectory(), "RemoteSupport-version.txt");
            try
            {
                File.WriteAllText(file, "1.0.0.0\n");
                Assert.True(Product.IsUpdateNeeded(out var latestVersionAvailable));
                Assert.Equal(latest, latestVersionAvailable);

                // The Windows version file
                Product.OSName = OperatingSystemName.Windows;
                Assert.True(Product.IsUpdateNeeded(out latestVersionAvailable));
                Assert.Equal(latest, latestVersionAvailable);

                File.WriteAllText(file, latest);
                Assert.False(Product.IsUpdateNeeded(out _));
            }
            finally
            {
                Product.OSName = OperatingSystemName.MacOs;
                File.Delete(file);
            }
        }

        [Fact]
        public void ProductIsRebrandedWhenItsNameIsAnother()
        {
            var name = Product.Name;
            try
            {
                Assert.False(Product.IsRebranded);
                Assert.Equal("https://" + Environment.GetEnvironmentVariable("REMOTESUPPORT_DOWNLOADS_HOST") + "/remotesupportv3/macos/MelvoVoRemoteSupportInstaller.dmg", Product.DownloadUrl);
                Product.OSName = OperatingSystemName.Windows;
                Assert.EndsWith("/remotesupportv3/RemoteSupport.exe", Product.DownloadUrl);
                Product.Name = "Acme Desk Help";
                Assert.True(Product.IsRebranded);
                Assert.EndsWith("/remotesupportv3/data/RemoteSupport.exe", Product.DownloadUrl);
            }
            finally
            {
                Product.Name = name;
                Product.OSName = OperatingSystemName.MacOs;
            }
        }
    }
}
