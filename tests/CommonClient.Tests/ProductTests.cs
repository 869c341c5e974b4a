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

        [Fact]
        public void ProductIsRebrandedWhenItsNameIsAnother()
        {
            var name = Product.Name;
            try
            {
                Assert.False(Product.IsRebranded);
                Product.Name = "Acme Desk Help";
                Assert.True(Product.IsRebranded);
            }
            finally
            {
                Product.Name = name;
            }
        }
    }
}
