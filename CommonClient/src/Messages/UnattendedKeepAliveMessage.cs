/*
 * Builds a 7-byte keep-alive for an unattended computer, whose only content is protocol version 2
 * in byte 6. GetMessage ignores the body, and ParseProtocolVersion returns that byte.
 */
using System;

namespace Common.Client.Messages
{
	public class UnattendedKeepAliveMessage : GenericMessage
	{
		public override MessageType Type => MessageType.UnattendedKeepAlive;

		public UnattendedKeepAliveMessage()
		{
		}

		public override byte[] GetRawMessage()
		{
			var messageLength = 7;
			var bytes = new byte[messageLength];
			bytes[1] = (byte)MessageType.UnattendedKeepAlive;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, bytes, 2, 4);

			bytes[6] = 2; // Protocol Version 2

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			return new UnattendedKeepAliveMessage();
		}

		public static int ParseProtocolVersion(byte[] message)
		{
			return message[6];
		}
	}
}
