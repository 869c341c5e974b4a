/*
 * Asks the peer to encode its screen at a given quality, which travels as a single byte after the
 * common header.
 */
using System;

namespace Common.Client.Messages
{
    public class VideoQualityMessage : GenericMessage
    {
        /// <summary>
        /// The real levels rise from 10 to 100. Uninitialized and Automatic are markers below them,
        /// and VideoQualityHelper leaves those two unchanged when stepping.
        /// </summary>
        public enum VideoQuality : byte
        {
            Uninitialized = 0,
            Automatic = 1,
            VeryLow = 10,
            Low = 25,
            Medium = 50,
            High = 75,
            VeryHigh = 100
        }

        public VideoQuality Quality { get; private set; }

        /// <summary>
        /// Message to ask the other side to encode its screen at the given quality
        /// </summary>
        /// <param name="quality">Video quality to encode at</param>
        public VideoQualityMessage(VideoQuality quality)
        {
            Quality = quality;
        }

        public override MessageType Type => MessageType.VideoQuality;

        public override byte[] GetRawMessage()
        {
            // The message is the common header plus one quality byte, written at offset 6.
            const int messageLength = CommonHeaderLength + 1;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.VideoQuality;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            message[6] = (byte)Quality;

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // The byte is cast without a check, so a value outside the enum gives an unnamed
            // VideoQuality.
            return new VideoQualityMessage((VideoQuality)message[6]);
        }
    }
}
