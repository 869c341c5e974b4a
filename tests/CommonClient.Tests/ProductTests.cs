using Common.Client;
using System;
using System.IO;
using Xunit;

namespace CommonClient.Tests
{
    // Against the downloads host that test.sh starts (REMOTESUPPORT_DOWNLOADS_HOST, the API stand-in)
    [Collection("Process-wide state")]
    public class ProductTests
    {
        [Fact]
        public void IsUpdateNeeded_ComparesRemoteSupportVersionFileWithTheLatestVersion()
        {
            var latest = Product.LatestVersionAvailable;
            var path = Path.Combine(Environment.CurrentDirectory, "RemoteSupport-version.txt");
            try
            {
                File.WriteAllText(path, "1.0.0.0\n");
                Assert.True(Product.IsUpdateNeeded(out var latestVersionAvailable));
                Assert.Equal(latest, latestVersionAvailable);

                File.WriteAllText(path, latest);
                Assert.False(Product.IsUpdateNeeded(out _));

                // The host does not answer for the Windows version file
                Product.OSName = OperatingSystemName.Windows;
                Assert.False(Product.IsUpdateNeeded(out latestVersionAvailable));
                Assert.Equal("0.0.0.0", latestVersionAvailable);
            }
            finally
            {
                Product.OSName = OperatingSystemName.MacOs;
                File.Delete(path);
            }
        }
    }
}
