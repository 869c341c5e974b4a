using System;

namespace Common.Client.Messages
{
	public class PeerUpdateStatusMessage : GenericMessage
	{
		public override MessageType Type => MessageType.PeerUpdateStatus;
		public Guid ClientId { get; private set; }
		public bool IsConnected { get; private set; }

		/// <summary>
		/// Message for a Sharer to update the status of one of its peers
		/// </summary>
		/// <param name="clientId">The client ID of the Viewer or Sharer</param>
		/// <param name="isConnected">True for connected, False for offline</param>
		public PeerUpdateStatusMessage(Guid clientId, bool isConnected)
		{
			ClientId = clientId;
			IsConnected = isConnected;
		}

		public override byte[] GetRawMessage()
		{
			const int messageSize = 23;
			var bytes = new byte[messageSize];
			bytes[1] = (byte)MessageType.PeerUpdateStatus;
			Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, bytes, 2, 4);

			bytes[6] = IsConnected ? (byte)1 : (byte)0;
			Buffer.BlockCopy(ClientId.ToByteArray(), 0, bytes, 7, 16);

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var idBytes = new byte[16];
			var isConnected = message[6] == 1;
			Buffer.BlockCopy(message, 7, idBytes, 0, 16);
			var id = new Guid(idBytes);

			return new PeerUpdateStatusMessage(id, isConnected);
		}
	}
}
