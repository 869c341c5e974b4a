/*
 * Encodes the message a Sharer sends at start-up, with its username, room id and unattended flag,
 * and decodes it back. Byte 6 carries protocol version 2, and ParseProtocolVersion reads it on its
 * own, so a receiver can check it before calling GetMessage. Byte 7 is the unattended flag, and
 * bytes 8-11 hold the two string lengths high byte first.
 */
using System;

namespace Common.Client.Messages
{
	public class SharerConnectionMessage : GenericMessage
	{
		public override MessageType Type => MessageType.SharerConnection;
		public string RoomId { get; private set; }
		public string Username { get; private set; }
		public bool IsUnattended { get; private set; }

		/// <summary>
		/// Message sent by a Sharer at start-up to inform its account and room credentials
		/// </summary>
		/// <param name="roomId">RoomId connection credential</param>
		/// <param name="username">Username of the Sharer's account</param>
		public SharerConnectionMessage(string roomId, string username, bool isUnattended)
		{
			RoomId = roomId;
			Username = username;
			IsUnattended = isUnattended;
		}

		public override byte[] GetRawMessage()
		{
			var usernameBytes = System.Text.Encoding.UTF8.GetBytes(Username);
			var roomBytes = System.Text.Encoding.UTF8.GetBytes(RoomId);
			// Twelve head bytes plus both strings; the username comes first on the wire, even
			// though the constructor takes the room id first.
			var messageLength = 12 + roomBytes.Length + usernameBytes.Length;
			var bytes = new byte[messageLength];
			bytes[1] = (byte)MessageType.SharerConnection;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, bytes, 2, 4);

			bytes[6] = 2; // Protocol Version 2
			bytes[7] = (byte)(IsUnattended ? 1 : 0);
			// High byte then low byte, so a 20-byte username is stored as 0 and 20.
			bytes[8] = (byte)(usernameBytes.Length / 256);
			bytes[9] = (byte)(usernameBytes.Length % 256);
			bytes[10] = (byte)(roomBytes.Length / 256);
			bytes[11] = (byte)(roomBytes.Length % 256);

			Buffer.BlockCopy(usernameBytes, 0, bytes, 12, usernameBytes.Length);
			Buffer.BlockCopy(roomBytes, 0, bytes, 12 + usernameBytes.Length, roomBytes.Length);

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var isUnattended = message[7] == 1;
			var usernameLength = message[8] * 256 + message[9];
			var username = System.Text.Encoding.UTF8.GetString(message, 12, usernameLength);
			var roomLength = message[10] * 256 + message[11];
			// The room id starts where the username ends, at offset 12 plus the username length.
			var roomID = System.Text.Encoding.UTF8.GetString(message, 12 + usernameLength, roomLength);

			return new SharerConnectionMessage(roomID, username, isUnattended);
		}

		public static int ParseProtocolVersion(byte[] message)
		{
			// Returns byte 6, which GetRawMessage always sets to 2.
			return message[6];
		}
	}
}
