using System;

namespace Common.Client.Messages
{
	public class SharerInfoMessage : GenericMessage
	{
		public override MessageType Type => MessageType.SharerInfo;
		public Guid ViewerClientId { get; private set; }
		public string SharerInfo { get; private set; }
		public bool IsSharerSystemUser { get; private set; }
		public OperatingSystemName OperatingSystem { get; private set; }
		public SharerInfoMessageType SharerInfoMessageType { get; private set; }

		/// <summary>
		/// Message used in Official Relay for a Viewer or a Sharer to give information to the relayed Sharer or Viewer
		/// </summary>
		/// <param name="sharerInfoMessageType">SharerInfoMessageType.UserName to get the name of the current Windows user, MessageBox to display a text, NotifyCollaboratorConnected to notify the Sharer a Collaborator has connected to the room </param>
		/// <param name="sharerInfo">Username in this message if MessageType is UserName, optional text to display if MessageType is MessageBox</param>
		/// <param name="isSharerAdAdmin">True if Sharer is running as a local Admin</param>
		/// <param name="operatingSystem">Operating system used by the Sharer</param>
		public SharerInfoMessage(SharerInfoMessageType sharerInfoMessageType, Guid viewerClientId, string sharerInfo, bool isSharerAdAdmin = false, OperatingSystemName operatingSystem = OperatingSystemName.Windows)
		{
			SharerInfoMessageType = sharerInfoMessageType;
			SharerInfo = sharerInfo;
			ViewerClientId = viewerClientId;
			IsSharerSystemUser = isSharerAdAdmin;
			OperatingSystem = operatingSystem;
		}

		public override byte[] GetRawMessage()
		{
			var sharerInfoBytes = System.Text.Encoding.UTF8.GetBytes(SharerInfo);
			var messageSize = 26 + sharerInfoBytes.Length + 1; // 1 for the OS
			var bytes = new byte[messageSize];
			bytes[1] = (byte)MessageType.SharerInfo;
			Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, bytes, 2, 4);

			bytes[6] = (byte)SharerInfoMessageType;
			bytes[7] = IsSharerSystemUser ? (byte)1 : (byte)0;
			bytes[8] = (byte)(sharerInfoBytes.Length / 256);
			bytes[9] = (byte)(sharerInfoBytes.Length % 256);
			Buffer.BlockCopy(ViewerClientId.ToByteArray(), 0, bytes, 10, 16);

			Buffer.BlockCopy(sharerInfoBytes, 0, bytes, 26, sharerInfoBytes.Length);

			bytes[26 + sharerInfoBytes.Length] = (byte)OperatingSystem; // New in Protocol 2

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var bytes = new byte[16];
			Buffer.BlockCopy(message, 10, bytes, 0, 16);
			var viewerId = new Guid(bytes);
			var isSharerAdAdmin = message[7] == 1;
			var sharerInfoLength = message[8] * 256 + message[9];
			var sharerInfo = System.Text.Encoding.UTF8.GetString(message, 26, sharerInfoLength);
			var operatingSystem = (OperatingSystemName)message[26 + sharerInfoLength];

			return new SharerInfoMessage((SharerInfoMessageType)message[6], viewerId, sharerInfo, isSharerAdAdmin, operatingSystem);
		}
	}
}
