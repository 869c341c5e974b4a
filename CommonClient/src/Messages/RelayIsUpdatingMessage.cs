/*
 * Builds and reads a message of type RelayIsUpdating that carries only the header, so decoding
 * needs no bytes from the body and just returns a new instance.
 */
using System;

namespace Common.Client.Messages
{
	public class RelayIsUpdatingMessage : GenericMessage
	{
		public override MessageType Type => MessageType.RelayIsUpdating;

		public RelayIsUpdatingMessage()
		{
		}

		public override byte[] GetRawMessage()
		{
			// The size is the common header alone, filled by the type at byte 1 and the four
			// length bytes.
			const int messageSize = CommonHeaderLength;
			var bytes = new byte[messageSize];
			bytes[1] = (byte)MessageType.RelayIsUpdating;
			Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, bytes, 2, 4);

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			return new RelayIsUpdatingMessage();
		}
	}
}
