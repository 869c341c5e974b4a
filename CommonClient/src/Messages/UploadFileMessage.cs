using System;
using System.Net.Security;

namespace Common.Client.Messages
{
	public class UploadFileMessage : GenericMessage
	{
		public override MessageType Type => MessageType.UploadFile;
		public const int MaxFilePartLength = 65518; // 18 is currently the length of the bytes before the file part in the message

		public int UploadId { get; private set; }
		public int SequenceNumber { get; private set; }
		public int FilePartLength { get; private set; }
		public byte[] FilePartData { get; private set; }

		/// <summary>
		/// Message to upload a file to a Viewer
		/// </summary>
		/// <param name="uploadId">File UploadId</param>
		/// <param name="sequenceNumber">SequenceNumber of this FilePart (starting from 0)</param>
		/// <param name="data">Data containing the FilePart</param>
		/// <param name="length">Length of the FilePart in bytes (up to MaxFilePartLength)</param>
		public UploadFileMessage(int uploadId, int sequenceNumber, byte[] data, int length)
		{
			UploadId = uploadId;
			SequenceNumber = sequenceNumber;
			FilePartData = data;
			FilePartLength = length;
		}

		public void Clear()
		{
			FilePartLength = 0;
			FilePartData = null;
		}

		public override byte[] GetRawMessage()
		{
			const int beforePayloadMessageSize = 18;
			var currentMessageSize = beforePayloadMessageSize + FilePartLength;
			var bytes = new byte[currentMessageSize];

			bytes[1] = (byte)MessageType.UploadFile;

			Buffer.BlockCopy(BitConverter.GetBytes(currentMessageSize), 0, bytes, 2, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(UploadId), 0, bytes, 6, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(SequenceNumber), 0, bytes, 10, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(FilePartLength), 0, bytes, 14, 4);

			Buffer.BlockCopy(FilePartData, 0, bytes, 18, FilePartLength);

			return bytes;
		}

		public static int GetUploadId(byte[] message)
		{
			return BitConverter.ToInt32(message, 6);
		}

		public static int GetSequenceNumber(byte[] message)
		{
			return BitConverter.ToInt32(message, 10);
		}

		public static int GetFilePartLength(byte[] message)
		{
			return BitConverter.ToInt32(message, 14);
		}

		public static GenericMessage GetMessage(byte[] message, SslStream sslStream, int bytesRead)
		{
			var uploadId = GetUploadId(message);
			var sequenceNumber = GetSequenceNumber(message);
			var filePartLength = GetFilePartLength(message);
			var filePartData = new byte[filePartLength];
			Buffer.BlockCopy(message, 18, filePartData, 0, filePartLength);

			return new UploadFileMessage(uploadId: uploadId, sequenceNumber: sequenceNumber, data: filePartData, length: filePartLength);
		}
	}
}
