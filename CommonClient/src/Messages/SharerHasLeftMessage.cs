/*
 * Builds and reads a notice that a Sharer has left, which carries only the header, and supplies
 * the translated two-line text shown when the notice arrives.
 */
using System;

namespace Common.Client.Messages
{
	public class SharerHasLeftMessage : GenericMessage
	{
		public override MessageType Type => MessageType.SharerHasLeft;

		/// <summary>
		/// Message emitted by a Sharer when it disconnects / closes
		/// </summary>
		public SharerHasLeftMessage()
		{
		}

		public override byte[] GetRawMessage()
		{
			const int messageSize = CommonHeaderLength;
			var bytes = new byte[messageSize];
			bytes[1] = (byte)MessageType.SharerHasLeft;
			Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, bytes, 2, 4);

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			return new SharerHasLeftMessage();
		}

		public string GetText()
		{
			// Joins the two translated lines with the platform newline.
			return Lang.Translate("V1", "TheLastSharerHasLeftTheRoom") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared");
		}
	}
}
