using System;
using System.Text;

namespace Common.Client.Messages
{
    public class UploadMessage : GenericMessage
    {
        public override MessageType Type => MessageType.UploadCommand;
        public UploadAction Action { get; private set; }
        public int UploadId { get; private set; }
        public long Length { get; private set; }
        public string Filename { get; private set; }
        public bool IsForClipboard { get; private set; }

        /// <summary>
        /// Message announcing (or cancelling) a file upload, followed by its UploadFileMessages
        /// </summary>
        /// <param name="action">Send to start the upload, Cancel to abort it</param>
        /// <param name="uploadId">File UploadId</param>
        /// <param name="length">Length of the whole file in bytes</param>
        /// <param name="filename">Name of the file</param>
        /// <param name="isForClipboard">True if the file is sent for the clipboard</param>
        public UploadMessage(UploadAction action, int uploadId, long length, string filename, bool isForClipboard)
        {
            Action = action;
            UploadId = uploadId;
            Length = length;
            Filename = filename;
            IsForClipboard = isForClipboard;
        }

        public override byte[] GetRawMessage()
        {
            var filenameBytes = Encoding.UTF8.GetBytes(Filename);
            var messageLength = 22 + filenameBytes.Length;
            var bytes = new byte[messageLength];
            bytes[1] = (byte)MessageType.UploadCommand;
            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, bytes, 2, 4);

            bytes[6] = (byte)Action;
            bytes[7] = IsForClipboard ? (byte)1 : (byte)0;
            Buffer.BlockCopy(BitConverter.GetBytes(UploadId), 0, bytes, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(Length), 0, bytes, 12, 8);
            bytes[20] = (byte)(filenameBytes.Length / 256);
            bytes[21] = (byte)(filenameBytes.Length % 256);

            Buffer.BlockCopy(filenameBytes, 0, bytes, 22, filenameBytes.Length);

            return bytes;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var action = (UploadAction)message[6];
            var isForClipboard = message[7] == 1;
            var uploadId = BitConverter.ToInt32(message, 8);
            var length = BitConverter.ToInt64(message, 12);
            var filenameLength = message[20] * 256 + message[21];
            var filename = Encoding.UTF8.GetString(message, 22, filenameLength);

            return new UploadMessage(action, uploadId, length, filename, isForClipboard);
        }
    }
}
