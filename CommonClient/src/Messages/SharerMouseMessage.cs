/*
 * Sends the Sharer's cursor type and position in a fixed 16-byte message and reads them back: byte
 * 6 holds the cursor type, bytes 7-10 the width value and bytes 11-14 the height value, both as
 * floats.
 */
using System;

namespace Common.Client.Messages
{
	public class SharerMouseMessage : GenericMessage
	{
		public override MessageType Type => MessageType.SharerMouse;
		public float PourcentageWidth;
		public float PourcentageHeight;
		public CursorType CursorType;

		/// <summary>
		/// Message sent to the Viewer to send its Mouse type and position
		/// </summary>
		public SharerMouseMessage(CursorType cursorType, float pourcentageWidth, float pourcentageHeight)
		{
			CursorType = cursorType;
			PourcentageWidth = pourcentageWidth;
			PourcentageHeight = pourcentageHeight;
		}

		public override byte[] GetRawMessage()
		{
			// Only fifteen bytes are written, so byte 15 stays zero.
			const int messageSize = 16;
			var bytes = new byte[messageSize];
			bytes[1] = (byte)MessageType.SharerMouse;
			Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, bytes, 2, 4);
			bytes[6] = (byte)CursorType;

			// The floats go through BitConverter, so both ends must use the same byte order.
			Buffer.BlockCopy(BitConverter.GetBytes(PourcentageWidth), 0, bytes, 7, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(PourcentageHeight), 0, bytes, 11, 4);

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var cursorNumber = message[6];
			var pourcentageWidth = BitConverter.ToSingle(message, 7);
			var pourcentageHeight = BitConverter.ToSingle(message, 11);
			return new SharerMouseMessage((CursorType)cursorNumber, pourcentageWidth, pourcentageHeight);
		}
	}
}
