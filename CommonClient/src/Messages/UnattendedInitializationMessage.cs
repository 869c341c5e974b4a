/*
 * Encodes the message an unattended computer sends to set itself up with the Relay, holding its
 * computer name and id as UTF-8 text, and decodes it. Byte 6 holds protocol version 2, bytes 8-11
 * hold two lengths written high byte first, and the name and then the id start at byte 12.
 */
using System;

namespace Common.Client.Messages
{
	/// <summary>
	/// Message sent from an unattended Sharer computer to the Relay to Initialize it
	/// </summary>
	public class UnattendedInitializationMessage : GenericMessage
	{
		public override MessageType Type => MessageType.UnattendedInitialization;

		public string UnattendedId { get; private set; }
		public string ComputerName { get; private set; }

		/// <summary>
		/// Message sent from an unattended Sharer computer to the Relay to Initialize it
		/// </summary>
		public UnattendedInitializationMessage(string unattendedId, string computerName)
		{
			UnattendedId = unattendedId;
			ComputerName = computerName;
		}

		public override byte[] GetRawMessage()
		{
			var computerNameBytes = System.Text.Encoding.UTF8.GetBytes(ComputerName);
			var unattendedIdBytes = System.Text.Encoding.UTF8.GetBytes(UnattendedId);
			// For example, a 6-byte name and a 36-byte id give 54 bytes; byte 7 is not written and
			// stays zero.
			var messageLength = 12 + computerNameBytes.Length + unattendedIdBytes.Length;
			var bytes = new byte[messageLength];
			bytes[1] = (byte)MessageType.UnattendedInitialization;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, bytes, 2, 4);

			bytes[6] = 2; // Protocol Version 2
			bytes[8] = (byte)(computerNameBytes.Length / 256);
			bytes[9] = (byte)(computerNameBytes.Length % 256);
			bytes[10] = (byte)(unattendedIdBytes.Length / 256);
			bytes[11] = (byte)(unattendedIdBytes.Length % 256);

			Buffer.BlockCopy(computerNameBytes, 0, bytes, 12, computerNameBytes.Length);
			Buffer.BlockCopy(unattendedIdBytes, 0, bytes, 12 + computerNameBytes.Length, unattendedIdBytes.Length);

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var computerNameLength = message[8] * 256 + message[9];
			var computerName = System.Text.Encoding.UTF8.GetString(message, 12, computerNameLength);
			var unattendedIdLength = message[10] * 256 + message[11];
			// Unlike the command event, the id is sent as text rather than as 16 Guid bytes, so it
			// is not parsed here.
			var unattendedId = System.Text.Encoding.UTF8.GetString(message, 12 + computerNameLength, unattendedIdLength);

			return new UnattendedInitializationMessage(unattendedId, computerName);
		}

		public static int ParseProtocolVersion(byte[] message)
		{
			return message[6];
		}
	}
}
