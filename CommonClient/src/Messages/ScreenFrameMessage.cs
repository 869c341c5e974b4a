/*
 * Packs one screen frame behind a 31-byte head and unpacks it. The head holds the total size at
 * bytes 2-5, FrameId at 6-13, the key-frame flag at 14, KeyFrameId at 15-22 and the SentTime ticks
 * at 23-30, and the frame bytes start at 31. GetFrameLength works out the payload size from the
 * stored total, and GetMessage uses that size for its copy.
 */
using System;

namespace Common.Client.Messages
{
	public class ScreenFrameMessage : GenericMessage
	{
		public override MessageType Type => MessageType.ScreenFrame;
		public int FrameLength { get; private set; }
		/// <summary>
		/// Time at which the Frame was sent by the Sharer,
		/// used by the Viewer to avoid displaying a late Frame
		/// </summary>
		public DateTime SentTime { get; private set; }
		public byte[] Data { get; private set; }
		public bool IsKeyFrame { get; private set; }
		public long KeyFrameId { get; private set; }
		public long FrameId { get; private set; }

		/// <summary>
		/// Frame message sent by the Sharer
		/// </summary>
		public ScreenFrameMessage(int length, long frameId, bool isKeyFrame, long keyFrameId, DateTime sentTime, byte[] data)
		{
			FrameLength = length;
			FrameId = frameId;
			IsKeyFrame = isKeyFrame;
			KeyFrameId = keyFrameId;
			SentTime = sentTime;
			Data = data;
		}

		public override byte[] GetRawMessage()
		{
			const int baseMessageSize = 31;
			var sentTimeByte = BitConverter.GetBytes(SentTime.Ticks);

			// A 1000-byte frame gives a 1031-byte message, and only the first FrameLength bytes of
			// Data are copied.
			var messageSize = baseMessageSize + FrameLength;
			var bytes = new byte[messageSize];
			bytes[1] = (byte)MessageType.ScreenFrame;

			Buffer.BlockCopy(BitConverter.GetBytes(messageSize), 0, bytes, 2, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(FrameId), 0, bytes, 6, 8);
			bytes[14] = IsKeyFrame ? (byte)1 : (byte)0;
			Buffer.BlockCopy(BitConverter.GetBytes(KeyFrameId), 0, bytes, 15, 8);
			Buffer.BlockCopy(sentTimeByte, 0, bytes, 23, 8);

			Buffer.BlockCopy(Data, 0, bytes, 31, FrameLength);
			return bytes;
		}

		public static int GetFrameLength(byte[] message)
		{
			const int baseMessageSize = 31;

			// Example: a stored size of 1031 gives back a frame length of 1000.
			return BitConverter.ToInt32(message, 2) - baseMessageSize;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var length = GetFrameLength(message);
			var data = new byte[length];

			var frameId = BitConverter.ToInt64(message, 6);
			var isKeyFrame = message[14] == 1;
			var keyFrameId = BitConverter.ToInt64(message, 15);
			var sentTimeLong = BitConverter.ToInt64(message, 23);

			Buffer.BlockCopy(message, 31, data, 0, length);
			// Only the ticks are sent, so the rebuilt DateTime has Kind Unspecified, whatever Kind
			// the sender used.
			var sentTime = new DateTime(sentTimeLong);

			return new ScreenFrameMessage(length, frameId, isKeyFrame, keyFrameId, sentTime, data);
		}
	}
}
