using System;
using System.Diagnostics;
using Common.Client.Models;
using Xunit;
using Role = Common.Client.Models.ConnectionInfo.ConnectionRole;

namespace CommonClient.Tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void ConnectionUrlsGiveRelayRoleRoomAndAccount()
        {
            Assert.True(ConnectionInfo.TryParse(new[] { "remotesupport://relay.test:8443/share/room1", "bob" }, out var info));
            Assert.Equal(("relay.test", 8443, Role.Sharer, "room1", "bob"), (info.RelayHostname, info.Port, info.Role, info.RoomId, info.Username));

            var session = Guid.NewGuid().ToString();
            Assert.True(ConnectionInfo.TryParse(new[] { "remotesupport://relay.test/view/room2/42/" + session }, out info));
            Assert.Equal(("relay.test", 443, Role.Viewer, 42, session), (info.RelayHostname, info.Port, info.Role, info.UserId, info.WebSessionId));

            Assert.True(ConnectionInfo.TryParse(new[] { "remotesupport://relay.test/share-unattended/room3" }, out info));
            Assert.Equal(Environment.MachineName + "#" + Process.GetCurrentProcess().SessionId, info.Username);
        }

        [Theory]
        [InlineData()]
        [InlineData("/uninstall")]
        [InlineData("remotesupport://relay.test/view")]
        [InlineData("remotesupport://relay.test//room")]
        [InlineData("remotesupport://relay.test/view/room", "")]
        public void MalformedConnectionUrlsAreRefused(params string[] args)
        {
            Assert.False(ConnectionInfo.TryParse(args, out _));
        }

        [Fact]
        public void CommandLineSetsItsOptionsAndIgnoresUnknownOnes()
        {
            var arguments = new CommandLineArguments(new[] { "/enable-unattended", "/unattended-password", "pw", "/computer-name", "PC", "/DISABLE-WAKEONLAN", "-wait", "12", "-wait", "x", "/bogus", "/id", "123" });
            Assert.True(arguments.IsClientConfiguration && arguments.EnableUnattended);
            Assert.Equal(("pw", "PC", false, 12, "123"), (arguments.UnattendedPassword, arguments.ComputerName, arguments.EnableWakeOnLan, arguments.WaitForPid, arguments.IdToConnectTo));

            Assert.Equal(Role.UnattendedSharer, new CommandLineArguments(new[] { "remotesupport://relay.test/share-unattended/room" }).Info.Role);
            Assert.Throws<ApplicationException>(() => new CommandLineArguments(new[] { "remotesupport://relay.test/view/room" }));
        }
    }
}
