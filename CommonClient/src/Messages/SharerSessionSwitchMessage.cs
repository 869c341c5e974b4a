/*
 * Carries the reason for a Sharer's session switch in one byte of a 7-byte message, and maps that
 * reason to a translated two-line text for the Viewer. The constructor takes an int so that
 * GetMessage can pass the raw byte straight in.
 */
using System;

namespace Common.Client.Messages
{
	public class SharerSessionSwitchMessage : GenericMessage
	{
		public SessionSwitchReason Reason { get; private set; }
		public override MessageType Type => MessageType.SharerSessionSwitch;

		/// <summary>
		/// Message emitted by a Sharer when a session switch event occurs (i.e. logon/off, lock/unlock)
		/// </summary>
		/// <param name="reason">Reason for the session switch (i.e. logon/off, lock/unlock)</param>
		public SharerSessionSwitchMessage(int reason)
		{
			// The int is cast without a range check, so any value becomes a Reason, including
			// values the switch in GetTextReason does not name.
			Reason = (SessionSwitchReason)reason;
		}

		public override byte[] GetRawMessage()
		{
			const int messageSize = 7;
			var bytes = new byte[messageSize];
			bytes[1] = (byte)MessageType.SharerSessionSwitch;
			Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, bytes, 2, 4);

			// Only the low byte of the reason is sent.
			bytes[6] = (byte)Reason;

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			return new SharerSessionSwitchMessage(message[6]);
		}

		/// <summary>
		/// Each listed reason gives a status line and a waiting hint joined by Environment.NewLine.
		/// Logoff, unlock, remote connect and console connect share the same hint about waiting for
		/// a screen to be shared. Any other reason returns an empty string.
		/// </summary>
		public string GetTextReason()
		{
			var reason = "";
			switch (Reason)
			{
				case SessionSwitchReason.SessionLogon:
					reason = Lang.Translate("V1", "TheLastSharerHasLoggedOn") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilTheScreenIsSharedBack");
					break;
				case SessionSwitchReason.SessionLogoff:
					reason = Lang.Translate("V1", "TheLastSharerHasLoggedOff") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared");
					break;
				case SessionSwitchReason.SessionLock:
					reason = Lang.Translate("V1", "TheLastSharerHasLockedHisSession") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilTheSharerUnlocksHisSession");
					break;
				case SessionSwitchReason.SessionUnlock:
					reason = Lang.Translate("V1", "TheLastSharerHasUnlockedHisSession") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared");
					break;
				case SessionSwitchReason.RemoteConnect:
					reason = Lang.Translate("V1", "TheLastSharerHasConnectedRemotely") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared");
					break;
				case SessionSwitchReason.RemoteDisconnect:
					reason = Lang.Translate("V1", "TheLastSharerHasDisconnectedRemotely") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilTheSharerLogsBack");
					break;
				case SessionSwitchReason.ConsoleConnect:
					reason = Lang.Translate("V1", "TheLastSharerHasConnectedFromTheConsole") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared");
					break;
				case SessionSwitchReason.ConsoleDisconnect:
					reason = Lang.Translate("V1", "TheLastSharerHasDisconnectedFromTheConsole") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilTheSharerLogsBack");
					break;
				default:
					break;
			}

			return reason;
		}
	}
}
