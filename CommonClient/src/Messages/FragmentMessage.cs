/*
 * Carries one slice of a larger serialized message. GenericMessage.SplitMessage cuts a message's
 * raw bytes into these and tags each with the SHA-256 of the whole message, its total length, the
 * slice index and the slice count. The wire layout is the common header, the 64-byte ASCII hash at
 * 6, four integers at 70, 74, 78 and 82, then the slice bytes from offset 86.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class FragmentMessage : GenericMessage
    {
        /// <summary>
        /// With the 86-byte fixed part, a full slice of 1962 bytes makes a 2048-byte fragment.
        /// </summary>
        public const int MaxDataLength = 1962;

        public string Sha256 { get; private set; }

        public int TotalLength { get; private set; }

        public int SequenceNumber { get; private set; }

        public int TotalSequenceNumber { get; private set; }

        public int DataLength { get; private set; }

        public byte[] Data { get; private set; }

        public FragmentMessage(string sha256, int totalLength, int sequenceNumber, int totalSequenceNumber, byte[] data, int length)
        {
            Sha256 = sha256;
            TotalLength = totalLength;
            SequenceNumber = sequenceNumber;
            TotalSequenceNumber = totalSequenceNumber;
            Data = data;
            DataLength = length;
        }

        public override MessageType Type { get { return MessageType.Fragment; } }

        public override byte[] GetRawMessage()
        {
            // Six header bytes, 64 hash bytes and four 4-byte fields add up to 86, the offset
            // where Data starts.
            var messageLength = CommonHeaderLength + 64 + 4 + 4 + 4 + 4 + DataLength;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.Fragment;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            // As in AckMessage, the hash must encode to at least 64 ASCII bytes or BlockCopy
            // throws.
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(Sha256), 0, message, 6, 64);

            Buffer.BlockCopy(BitConverter.GetBytes(TotalLength), 0, message, 70, 4);

            Buffer.BlockCopy(BitConverter.GetBytes(SequenceNumber), 0, message, 74, 4);

            Buffer.BlockCopy(BitConverter.GetBytes(TotalSequenceNumber), 0, message, 78, 4);

            Buffer.BlockCopy(BitConverter.GetBytes(DataLength), 0, message, 82, 4);

            Buffer.BlockCopy(Data, 0, message, 86, DataLength);

            return message;
        }

        public static string GetSha256(byte[] message)
        {
            return Encoding.ASCII.GetString(message, 6, 64);
        }

        public static int GetTotalLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 70);
        }

        public static int GetSequenceNumber(byte[] message)
        {
            return BitConverter.ToInt32(message, 74);
        }

        public static int GetTotalSequenceNumber(byte[] message)
        {
            return BitConverter.ToInt32(message, 78);
        }

        public static int GetDataLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 82);
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            if (message.Length < 86)
            {
                return null;
            }

            var sha256 = GetSha256(message);
            var totalLength = GetTotalLength(message);
            var sequenceNumber = GetSequenceNumber(message);
            var totalSequenceNumber = GetTotalSequenceNumber(message);
            var dataLength = GetDataLength(message);

            // Sequence numbers must lie in 0 to TotalSequenceNumber - 1, which also rejects a
            // count of zero or less, and the slice length must fit in the bytes after offset 86.
            // TotalLength is only checked for being non-negative.
            if (dataLength < 0 || dataLength > message.Length - 86 || totalLength < 0 || sequenceNumber < 0 || sequenceNumber >= totalSequenceNumber)
            {
                return null;
            }

            var data = new byte[dataLength];
            Buffer.BlockCopy(message, 86, data, 0, dataLength);

            return new FragmentMessage(sha256, totalLength, sequenceNumber, totalSequenceNumber, data, dataLength);
        }

        public override string ToString()
        {
            return $"[Sha256: {Sha256}, TotalLength: {TotalLength}, SequenceNumber: {SequenceNumber}, TotalSequenceNumber: {TotalSequenceNumber}, DataLength: {DataLength} ]";
        }
    }
}
