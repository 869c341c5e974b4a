/*
 * Receives one uploaded file into a ".pending" file beside its destination. The pending file is
 * pre-sized to the full length so parts can arrive in any order. AppendData validates each part,
 * writes it at the offset given by its sequence number and tracks which sequences have arrived.
 * When the byte count reaches the length, the pending file is moved to the destination. Dispose
 * closes the stream and removes any pending file left behind.
 */
using System;
using System.IO;
using System.Linq;
using Common.Client.Messages;

namespace Common.Client.Models
{
    class UploadedFile : IDisposable
    {
        internal int UploadId { get; private set; }
        internal string Filename { get; private set; }
        internal long Length { get; private set; }
        internal string DestinationFilePath { get; private set; }

        public const long MaxFileLength = long.MaxValue;
        private readonly int expectedSequences;
        private readonly bool[] receivedSequences;

        private readonly FileStream stream;

        private long currentLength;

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (stream != null) stream.Close();
                }

                disposedValue = true;
            }

            // Runs on every call, outside the disposed check. After a completed upload the pending
            // file has already been moved, and File.Delete on a missing file does nothing.
            File.Delete(PendingFilePath);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        internal string PendingFilePath
        {
            get { return DestinationFilePath + ".pending"; }
        }

        internal UploadedFile(int uploadId, string filename, long length, string destinationFilePath)
        {
            UploadId = uploadId;
            Filename = filename;
            Length = length;
            DestinationFilePath = destinationFilePath;

            currentLength = 0;

            const int maxPacketLength = UploadFileMessage.MaxFilePartLength;
            // One flag per expected part, rounded up the same way as on the sending side. A length
            // of 0 gives no flags.
            expectedSequences = Convert.ToInt32(Math.Ceiling(length / (double) maxPacketLength));
            receivedSequences = Enumerable.Repeat(false, expectedSequences).ToArray();

            Directory.CreateDirectory(Path.GetDirectoryName(DestinationFilePath));
            // A stale pending file from an earlier attempt is removed so its bytes are not reused.
            if (File.Exists(PendingFilePath)) File.Delete(PendingFilePath);
            stream = new FileStream(PendingFilePath, FileMode.Append, FileAccess.Write, FileShare.None);
            if (Length == 0)
            {
                // An empty file has no parts to wait for
                stream.Close();
                File.Move(PendingFilePath, DestinationFilePath);
                return;
            }
            // Writing one byte at Length - 1 sizes the pending file to its full length, so any
            // part can be written at its offset.
            stream.Seek(Length - 1, SeekOrigin.Begin);
            stream.WriteByte(0);
        }

        internal bool AppendData(UploadFileMessage message)
        {
            // Parts for another upload id are ignored and return false.
            if (!message.UploadId.Equals(UploadId)) return false;

            const long maxPacketLength = UploadFileMessage.MaxFilePartLength;
            if (message.SequenceNumber < 1 || message.SequenceNumber > expectedSequences) return false;

            // The long constant makes the multiplication 64-bit. Sequence 3 starts at 2 ×
            // MaxFilePartLength.
            long offset = (message.SequenceNumber - 1) * maxPacketLength;
            // Rejects a part with no data, a negative length, or a length larger than its array,
            // the maximum part size or the bytes left after its offset. Only the last part may be
            // shorter than the maximum.
            if (message.FilePartData == null
                || message.FilePartLength < 0
                || message.FilePartLength > message.FilePartData.Length
                || message.FilePartLength > maxPacketLength
                || message.FilePartLength > Length - offset)
            {
                return false;
            }

            stream.Seek(offset, SeekOrigin.Begin);
            stream.Write(message.FilePartData, 0, message.FilePartLength);

            // A part received twice adds its length again. The total can then reach Length while a
            // sequence is still unmarked, which throws below.
            currentLength += message.FilePartLength;
            receivedSequences[message.SequenceNumber - 1] = true;

            if (Length == currentLength)
            {
                //Check if all packets are received (may not be in order)
                if (receivedSequences.Any(s => !s)) throw new Exception("> Failed to download file: missing packets");
                stream.Close();
                File.Move(PendingFilePath, DestinationFilePath);
                return true;
            }

            // Every sequence marked while the byte total is still short of Length means some part
            // was smaller than expected.
            if (receivedSequences.All(s => s))
                throw new Exception(string.Format("> Failed to download file: expected data length ({0} bytes) is not equals to received data length ({1} bytes)", Length, currentLength));

            return false;
        }
    }
}
