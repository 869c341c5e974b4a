using System;
using System.IO;
using System.Text.RegularExpressions;
using Common.Client;
using Common.Client.Messages;
using Xunit;

namespace CommonClient.Tests
{
    public class MessageTextTests
    {
        // Lang answers a missing key with the key in capitals
        static void AssertTranslated(string text)
        {
            Assert.False(string.IsNullOrEmpty(text));
            Assert.DoesNotMatch(new Regex("[A-Z]{12,}|%PRODUCT%"), text);
        }

        [Fact]
        public void EnglishIsTheCurrentLanguageWhenTheChosenOneIsMissing()
        {
            Assert.Equal("English", Lang.AvailableLangs["en"].Name);
            Lang.Current = "xx";
            Assert.Equal("en", Lang.Current);
            Assert.Equal("Connected to the relay server.", Lang.Translate("V1", "ConnectedToRelayServer"));
            Assert.Equal("NOSUCHKEY", Lang.Translate("V1", "NoSuchKey"));
            Lang.Current = "";
        }

        [Theory]
        [InlineData("RELAY", "bob JOINED", "System", "bob has joined the room.")]
        [InlineData("RELAY", "bob LEFT", "System", "bob has left the room.")]
        [InlineData("RELAY", " JOINED", "RELAY", " JOINED")]
        [InlineData("alice", "bob LEFT", "alice", "bob LEFT")]
        public void RelayChatLinesAreTranslated(string username, string text, string shownUsername, string shownText)
        {
            Assert.True(File.Exists(Path.Combine("langs", "lang.en.ini")));
            var received = (ChatMessage)ChatMessage.GetMessage(new ChatMessage(username, text).GetRawMessage());
            Assert.Equal(shownUsername, received.Username);
            Assert.Equal(shownText, received.Text);
        }

        [Fact]
        public void RefusalSessionSwitchAndStatusTextsComeFromTheLangFile()
        {
            foreach (CannotConnectReason reason in Enum.GetValues(typeof(CannotConnectReason)))
            {
                AssertTranslated(new CannotConnectMessage(reason).GetTextReason());
            }
            Assert.Contains(Product.Name, new CannotConnectMessage(CannotConnectReason.TrialExpired).GetTextReason());

            foreach (SessionSwitchReason reason in Enum.GetValues(typeof(SessionSwitchReason)))
            {
                var text = ((SharerSessionSwitchMessage)SharerSessionSwitchMessage.GetMessage(new SharerSessionSwitchMessage((int)reason).GetRawMessage())).GetTextReason();
                AssertTranslated(text);
                Assert.Equal(2, text.Split(Environment.NewLine).Length);
            }
            Assert.Equal("", new SharerSessionSwitchMessage(0).GetTextReason());

            Assert.Equal("Invalid administrator credentials.", new RerunAsAdminMessage("a", "p", Guid.Empty, false, RerunAsAdminMessage.Statuses.InvalidCredentials).GetStatusText());
            AssertTranslated(new RerunAsAdminMessage("a", "p", Guid.Empty, false, RerunAsAdminMessage.Statuses.SharerIsNotConnected).GetStatusText());
            AssertTranslated(new RerunAsAdminMessage("a", "p", Guid.Empty, false, RerunAsAdminMessage.Statuses.UserIsNotAnAdmin).GetStatusText());
            Assert.Equal("", new RerunAsAdminMessage("a", "p", Guid.Empty, false, RerunAsAdminMessage.Statuses.Success).GetStatusText());

            AssertTranslated(new SharerHasLeftMessage().GetText());
            AssertTranslated(new CannotCaptureSessionMessage().GetText());
        }
    }
}
