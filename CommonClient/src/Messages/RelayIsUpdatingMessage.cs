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
			const int messageSize = 6;
			var bytes = new byte[messageSize];
			bytes[1] = 71; // Message Type
			Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, bytes, 2, 4);

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			return new RelayIsUpdatingMessage();
		}
	}
}
