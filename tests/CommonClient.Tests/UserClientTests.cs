using CentralizedAPI.Requests;
using CentralizedAPI.Responses;
using Common.Client;
using Common.Client.Helpers;
using Common.Client.Models;
using Common.Client.Settings;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CommonClient.Tests
{
    // Against the API stand-in that test.sh starts (REMOTESUPPORT_API_URL)
    [Collection("Process state")]
    public class UserClientTests
    {
        // What the client sends where its own types hold no members (the caller's data)
        class Folder : UserComputerFolderResponse { public int Id; public string Name; }
        class Computer : UserComputerResponse { public int Id; public string Name; public string RemoteSupportId; public int? FolderId; }
        class Customization : CreateCustomizationRequest { public string ProductName; public byte[] Logo; }

        static readonly HttpClient standIn = new HttpClient();

        // The stand-in's test-only routes: what the real service mails or shows in the app
        static Task<string> TestRoute(string path) => standIn.GetStringAsync(Api.BaseUrl + "/test/" + path);

        // A new machine, then the user's login if one is given
        static async Task<bool> StartAsync(string userName = null, string password = null)
        {
            GlobalSettings.MachineId = Password.Generate(64);
            GlobalSettings.SignatureKey = string.Empty;
            var isLoggedIn = userName == null || await UserClient.UserLoginAsync(userName, password);
            await UserClient.RefreshUserInfoAsync();
            return isLoggedIn;
        }

        static async Task<string> NewUserAsync(string displayName = "Ann")
        {
            await StartAsync();
            var userName = "user" + Guid.NewGuid().ToString("N");
            Assert.Null(await UserClient.RegisterAsync(userName, "secret", displayName));
            Assert.True(await StartAsync(userName, "secret"));
            return userName;
        }

        [Fact]
        public async Task RefreshUserInfo_OnANewMachine_LogsInTheMachineUser()
        {
            int changes = 0;
            UserClient.OnUserStatusChanged = () => changes++;
            try
            {
                await StartAsync();
            }
            finally
            {
                UserClient.OnUserStatusChanged = null;
            }

            Assert.True(UserClient.WaitForUserInfo(1));
            Assert.Equal(GlobalSettings.MachineId, UserClient.userInfo.UserName);
            Assert.Equal(1, changes);
            Assert.False(UserClient.IsAdministrationMode);
            Assert.NotEmpty(GlobalSettings.SignatureKey);
            Assert.Equal(GlobalSettings.MachineId, JObject.Parse(await TestRoute("computer/" + GlobalSettings.MachineId))["Owner"]);
        }

        [Fact]
        public async Task RefreshUserInfo_WhenTheServiceFails_KeepsTheUserInfoItHad()
        {
            var userName = await NewUserAsync();
            await TestRoute("userinfo-fails?username=" + userName);
            await UserClient.RefreshUserInfoAsync();
            Assert.False(UserClient.WaitForUserInfo(0));
            Assert.Equal(userName, UserClient.userInfo.UserName);
        }

        [Fact]
        public async Task Accounts_RegisterLoginLogoutAndResetPassword()
        {
            await StartAsync();
            var userName = "user" + Guid.NewGuid().ToString("N");
            Assert.NotNull(await UserClient.GetUserExistsResponseAsync(userName, "secret"));
            Assert.Null(await UserClient.RegisterAsync(userName, "secret", "Ann"));
            Assert.NotNull(await UserClient.RegisterAsync(userName, "other", "Bob"));
            Assert.Null(await UserClient.GetUserExistsResponseAsync(userName, "secret"));

            Assert.False(await UserClient.UserLoginAsync(userName, "wrong"));
            Assert.True(await UserClient.UserLoginAsync(userName, "secret"));
            await UserClient.RefreshUserInfoAsync();
            Assert.Equal("Ann", UserClient.userInfo.DisplayName);
            Assert.True(await UserClient.ChangeUserInfoAsync(new ClientUserInfoResponse { DisplayName = "Ann B." }));
            Assert.Equal("Ann B.", UserClient.userInfo.DisplayName);
            Assert.True(await UserClient.LogoutAsync());
            Assert.False(await UserClient.ClaimCurrentComputerAsync());

            Assert.NotNull(await UserClient.CreateResetPasswordToken("nobody" + userName));
            Assert.Null(await UserClient.CreateResetPasswordToken(userName));
            var token = await TestRoute("resetpassword-token?username=" + userName);
            Assert.NotNull(await UserClient.ResetPassword("renewed", "not" + token));
            Assert.Null(await UserClient.ResetPassword("renewed", token));
            Assert.NotNull(await UserClient.ResetPassword("again", token));
            Assert.False(await UserClient.UserLoginAsync(userName, "secret"));
            Assert.True(await UserClient.UserLoginAsync(userName, "renewed"));
        }

        [Fact]
        public async Task CurrentComputer_InitializedThenClaimedRelayedAndUpdated()
        {
            var userName = await NewUserAsync("Ann");
            GlobalSettings.MachineId = string.Empty;
            UserClient.currentComputerInfo = null;
            UserClient.InitializeComputerAndUserInfo("fingerprint", 1920, 1080);
            Assert.True(SpinWait.SpinUntil(() => UserClient.currentComputerInfo != null, 5000));
            Assert.Equal(64, GlobalSettings.MachineId.Length);
            var remoteSupportId = (string)JObject.Parse(await TestRoute("computer/" + GlobalSettings.MachineId))["RemoteSupportId"];
            SharerCredentials.MyRemoteSupportId = remoteSupportId;
            Assert.Equal("Ann (" + remoteSupportId + ")", UserClient.DisplayName);

            Assert.True(await UserClient.ClaimCurrentComputerAsync());
            Assert.NotNull(await UserClient.GetCurrentComputerAsync("fingerprint"));
            Assert.NotNull(await UserClient.GetComputerRelayAsync(remoteSupportId));
            Assert.Null(await UserClient.GetComputerRelayAsync("0"));
            Assert.True(await UserClient.NotifyUnattendedEnabledAsync(remoteSupportId, true));
            Assert.False(await UserClient.NotifyUnattendedEnabledAsync("0", true));
            Assert.NotNull(await UserClient.UpdateCurrentComputerAddressesAsync());
            Assert.True(await UserClient.UpdateCurrentComputerWolEnabledAsync(true));

            var computer = JObject.Parse(await TestRoute("computer/" + GlobalSettings.MachineId));
            Assert.Equal(userName, (string)computer["Owner"]);
            Assert.Equal("fingerprint", (string)computer["Fingerprint"]);
            Assert.True((bool)computer["UnattendedEnabled"]);
            Assert.True((bool)computer["WolEnabled"]);
            Assert.Equal("127.0.0.1", (string)computer["IpAddress"]);
            Assert.Equal(string.Join(";", WakeOnLanHelper.GetMacAddresses()), (string)computer["MacAddresses"]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task UserComputersAndFolders_AddListEditDelete(bool administrationMode)
        {
            if (administrationMode)
            {
                Assert.True(await StartAsync("admin", "admin"));
            }
            else
            {
                await NewUserAsync();
            }
            Assert.Equal(administrationMode, UserClient.IsAdministrationMode);
            Assert.Equal(administrationMode, UserClient.HasAccessToAdministrationConsole);

            // Each account numbers its folders and computers from 1; the test leaves the account as it found it
            Assert.NotNull(await UserClient.AddOrEditUserComputerFolder(new Folder { Name = "Office" }));
            Assert.NotNull(await UserClient.AddOrEditUserComputerAsync(new Computer { Name = "Desk", RemoteSupportId = "123456789", FolderId = 1 }));
            Assert.NotNull(await UserClient.GetUserComputersAsync());
            Assert.NotNull(await UserClient.GetUserComputerAsync("123456789"));
            Assert.NotNull(await UserClient.AddOrEditUserComputerFolder(new Folder { Id = 1, Name = "Home" }));
            Assert.NotNull(await UserClient.AddOrEditUserComputerAsync(new Computer { Id = 1, Name = "Laptop", RemoteSupportId = "123456789", FolderId = 1 }));
            Assert.Null(await UserClient.AddOrEditUserComputerAsync(new Computer { Id = 2, Name = "Ghost" }));

            Assert.NotNull(await UserClient.DeleteUserComputerFolder(1));
            if (administrationMode)
            {
                // The administration route takes no recursive flag
                Assert.True(await UserClient.DeleteUserComputerAsync(1));
                Assert.Null(await UserClient.DeleteUserComputerFolder(1));
            }
            else
            {
                Assert.Null(await UserClient.DeleteUserComputerFolder(1, true));
            }
            Assert.False(await UserClient.DeleteUserComputerAsync(1));
            Assert.Null(await UserClient.GetUserComputerAsync("123456789"));
            Assert.NotNull(await UserClient.DeleteUserComputerFolder(1));
        }

        [Fact]
        public async Task Reports_SumUpListAndComment()
        {
            // The stand-in gives each account a session an hour ago and one 40 days ago
            await NewUserAsync();
            Assert.NotNull(await UserClient.GetSumUpReport("month"));
            Assert.NotNull(await UserClient.GetSumUpReport("custom", DateTime.UtcNow.AddDays(-2), DateTime.UtcNow));
            Assert.Null(await UserClient.GetSumUpReport("unknown"));
            Assert.Equal(2, (await UserClient.GetReport()).Count);
            Assert.Single(await UserClient.GetReport(DateTime.UtcNow.AddDays(-2), DateTime.UtcNow));
            Assert.True(await UserClient.ChangeSessionComment(1, "printer fixed"));
            Assert.False(await UserClient.ChangeSessionComment(99, "none"));
        }

        [Fact]
        public async Task Customization_CreateGetLogo_AndPublicIp()
        {
            await StartAsync();
            var logo = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            var id = await UserClient.CreateCustomization(new Customization { ProductName = "Help desk", Logo = logo });
            Assert.NotEqual(Guid.Empty, id);
            Assert.NotNull(await UserClient.GetCustomizationInfos(id));
            Assert.Null(await UserClient.GetCustomizationInfos(Guid.NewGuid()));
            Assert.Equal(logo, await UserClient.GetCustomizedLogo("customization/" + id + "/logo"));
            Assert.Equal(IPAddress.Loopback, await UserClient.GetPublicIp());
        }

        [Fact]
        public async Task Request_WithoutAValidSignature_IsRefused()
        {
            await StartAsync();
            Assert.NotNull(await UserClient.GetUserComputersAsync());
            GlobalSettings.SignatureKey = Convert.ToBase64String(new byte[32]);
            Assert.Null(await UserClient.GetUserComputersAsync());
            GlobalSettings.SignatureKey = string.Empty;
            Assert.Null(await UserClient.GetUserComputersAsync());
            Assert.Equal(Guid.Empty, await UserClient.CreateCustomization(new Customization()));
        }
    }
}
