/*
 * Carries a request to rerun with admin credentials and the reply status, as a 28-byte head
 * followed by the UTF-8 username and then the password. GetRawMessage and GetMessage share one
 * layout: byte 6 is the request flag, byte 7 the status, bytes 8-11 two lengths written high byte
 * first, and bytes 12-27 the sender Guid. GetStatusText turns the failure statuses into translated
 * text.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
	public class RerunAsAdminMessage : GenericMessage
	{
		public override MessageType Type => MessageType.RerunAsAdmin;
		public Guid SenderId { get; set; } = Guid.Empty;
		public string AdminUsername { get; set; }
		public string AdminPassword { get; set; }
		public Statuses Status { get; set; } = Statuses.Pending;
		public bool IsRequest { get; set; }

		/// <summary>
		/// Numbering starts at 1, so a status byte of zero maps to none of these names.
		/// </summary>
		public enum Statuses : byte
		{
			Pending=1,
			Success,
			InvalidCredentials,
			SharerIsNotConnected,
			UserIsNotAnAdmin
		}

		/// <summary>
		/// Leaves AdminUsername and AdminPassword null, so both must be set before GetRawMessage,
		/// because Encoding.GetBytes throws on a null string.
		/// </summary>
		public RerunAsAdminMessage()
		{
		}
		public RerunAsAdminMessage(string adminUsername, string adminPassword, Guid senderId, bool isRequest, Statuses status)
		{
			AdminUsername = adminUsername;
			AdminPassword = adminPassword;
			SenderId = senderId;
			IsRequest = isRequest;
			Status = status;
		}

		public override byte[] GetRawMessage()
		{
			var adminUsernameBytes = Encoding.UTF8.GetBytes(AdminUsername);
			var adminPasswordBytes = Encoding.UTF8.GetBytes(AdminPassword);
			// Twelve bytes of header and flags plus 16 for the Guid; for example, a 5-byte
			// username and an 8-byte password give 41 bytes.
			var messageSize = 12 + 16 + adminUsernameBytes.Length + adminPasswordBytes.Length;
			var bytes = new byte[messageSize];
			bytes[1] = (byte)MessageType.RerunAsAdmin;
			Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, bytes, 2, 4);

			bytes[6] = IsRequest ? (byte)1 : (byte)0;
			bytes[7] = (byte)Status;
			// Each length is split high byte first, so 300 is stored as 1 and 44, and a pair can
			// hold up to 65535.
			bytes[8] = (byte)(adminUsernameBytes.Length / 256);
			bytes[9] = (byte)(adminUsernameBytes.Length % 256);
			bytes[10] = (byte)(adminPasswordBytes.Length / 256);
			bytes[11] = (byte)(adminPasswordBytes.Length % 256);

			Buffer.BlockCopy(SenderId.ToByteArray(), 0, bytes, 12, 16);
			Buffer.BlockCopy(adminUsernameBytes, 0, bytes, 12 + 16 , adminUsernameBytes.Length);
			Buffer.BlockCopy(adminPasswordBytes, 0, bytes, 12 + 16 + adminUsernameBytes.Length, adminPasswordBytes.Length);

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var isRequest = message[6] == 1;
			var status = (Statuses)message[7];
			var adminUsernameLength = message[8] * 256 + message[9];
			// The username starts right after the Guid at offset 28, and the password follows it
			// at 28 plus the username length.
			var adminUsername = Encoding.UTF8.GetString(message, 12+16, adminUsernameLength);
			var adminPasswordLength = message[10] * 256 + message[11];
			var adminPassword = Encoding.UTF8.GetString(message, 12+16+adminUsernameLength, adminPasswordLength);
			var bytes = new byte[16];
			Buffer.BlockCopy(message, 12, bytes, 0, 16);
			var senderId = new Guid(bytes);

			return new RerunAsAdminMessage(adminUsername, adminPassword, senderId, isRequest, status);
		}

		/// <summary>
		/// Pending, Success and any unnamed value all return an empty string.
		/// </summary>
		public string GetStatusText()
		{
			var status = "";
			switch(Status)
			{
				case Statuses.InvalidCredentials:
					status = Lang.Translate("V3", "InvalidAdminCredentials");
					break;
				case Statuses.SharerIsNotConnected:
					status = Lang.Translate("V3", "SharerIsNotConnected");
					break;
				case Statuses.UserIsNotAnAdmin:
					status = Lang.Translate("V3", "UserIsNotAnAdmin");
					break;
				default:
					break;
			}

			return status;
		}
	}
}
