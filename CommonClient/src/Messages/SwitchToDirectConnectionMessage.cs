/*
 * Sends one switch flag in byte 6 of a 7-byte message and reads it back.
 */
using System;

namespace Common.Client.Messages
{
	public class SwitchToDirectConnectionMessage : GenericMessage
	{
		public override MessageType Type => MessageType.SwitchToDirectConnection;
		public bool DoSwitch { get; private set; }

		/// <summary>
		/// Message to a Sharer(/Viewer) to switch its control to its LAN Viewer peer
		/// </summary>
		public SwitchToDirectConnectionMessage(bool doSwitch)
		{
			DoSwitch = doSwitch;
		}

		public override byte[] GetRawMessage()
		{
			const int messageSize = 7;
			var bytes = new byte[messageSize];
			bytes[1] = (byte)MessageType.SwitchToDirectConnection;
			Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, bytes, 2, 4);

			bytes[6] = DoSwitch ? (byte)1 : (byte)0;

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			// Only the value 1 means true; any other byte decodes as false.
			var doSwitch = message[6] == 1;

			return new SwitchToDirectConnectionMessage(doSwitch);
		}
	}
}
