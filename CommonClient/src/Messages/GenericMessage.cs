/*
 * Holds the wire format shared by every message and the entry points around it. Each message
 * starts with a six-byte header: a two-byte type at offsets 0 and 1, then the total message
 * length, header included, as a four-byte integer at offset 2. Read pulls one whole message from
 * an SslStream using that length, and TryParse or TryParseDirectMessage pick the subclass parser
 * from the type. Subclasses implement Type and GetRawMessage to produce the same layout, and
 * SplitMessage cuts any message's raw bytes into FragmentMessage slices.
 */
using Common.Client.Helpers;
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Threading;

namespace Common.Client.Messages
{
    public abstract class GenericMessage
    {
        /// <summary>
        /// This is the signature Read logs through; Console.WriteLine fits it, and Read falls back
        /// to Console.WriteLine when no logger is given.
        /// </summary>
        public delegate void MessageLogger(string content, object[] args = null);
        public const int CommonHeaderLength = 6;
        public const int MaxBufferLength = 65536;

        public abstract MessageType Type { get; }
        public abstract byte[] GetRawMessage();

        public static MessageType ParseMessageType(byte[] message)
        {
            // The type is read big-endian from the first two bytes, so 0x00 0x05 gives 5. The
            // subclass writers set only byte 1 and leave byte 0 at zero, so a type sent this way
            // must be below 256 to read back unchanged.
            return (MessageType)((message[0] * 256) + message[1]);
        }

        public static int ParseMessageLength(byte[] message)
        {
            // The length is in BitConverter's native byte order, unlike the big-endian type and
            // the two-byte payload counts some subclasses write.
            return BitConverter.ToInt32(message, 2);
        }

        /// <summary>
        /// This dispatch is used by EncryptedMessage.TryDecryptMessage for decrypted bytes and
        /// covers six types, a set that shares only ScreenFrame with TryParse. It returns false
        /// when the type is unknown, after printing it, or when the chosen parser returns null for
        /// a malformed buffer.
        /// </summary>
        public static bool TryParseDirectMessage(byte[] message, out GenericMessage receivedMessage)
        {
            receivedMessage = null;

            var messageType = ParseMessageType(message);

            switch (messageType)
            {
                case MessageType.P2PAck:
                    receivedMessage = AckMessage.GetMessage(message);
                    break;

                case MessageType.P2PHolePunch:
                    receivedMessage = HolePunchMessage.GetMessage(message);
                    break;

                case MessageType.P2PKeepAlive:
                    receivedMessage = KeepAliveMessage.GetMessage(message);
                    break;

                case MessageType.ScreenFrame:
                    receivedMessage = ScreenFrameMessage.GetMessage(message);
                    break;

                case MessageType.Fragment:
                    receivedMessage = FragmentMessage.GetMessage(message);
                    break;

                // An Encrypted message parses here without being decrypted; TryDecryptMessage
                // unwraps it afterwards.
                case MessageType.Encrypted:
                    receivedMessage = EncryptedMessage.GetMessage(message);
                    break;

                default:
                    Console.WriteLine("Received unknown direct message type: " + messageType.ToString());
                    break;
            }

            return receivedMessage != null;
        }

        /// <summary>
        /// Dispatches messages read from an SslStream. sslStream and bytesRead go only to
        /// UploadFileMessage, which receives them alongside the buffer. The same
        /// false-on-unknown-or-null rule applies as in TryParseDirectMessage.
        /// </summary>
        public static bool TryParse(byte[] message, SslStream sslStream, int bytesRead, out GenericMessage receivedMessage)
        {
            receivedMessage = null;

            var messageType = ParseMessageType(message);

            switch (messageType)
            {
                case MessageType.SharerConnection:
                    receivedMessage = SharerConnectionMessage.GetMessage(message);
                    break;

                case MessageType.ViewerConnection:
                    receivedMessage = ViewerConnectionMessage.GetMessage(message);
                    break;

                case MessageType.KeyboardInput:
                    receivedMessage = KeyboardInputMessage.GetMessage(message);
                    break;

                case MessageType.MouseInput:
                    receivedMessage = MouseInputMessage.GetMessage(message);
                    break;

                case MessageType.ScreenFrame:
                    receivedMessage = ScreenFrameMessage.GetMessage(message);
                    break;

                case MessageType.Chat:
                    receivedMessage = ChatMessage.GetMessage(message);
                    break;

                case MessageType.GetRoomUsernames:
                    receivedMessage = GetRoomUsernamesMessage.GetMessage(message);
                    break;

                case MessageType.SharerMouse:
                    receivedMessage = SharerMouseMessage.GetMessage(message);
                    break;

                case MessageType.SharerInfo:
                    receivedMessage = SharerInfoMessage.GetMessage(message);
                    break;

                case MessageType.CannotConnect:
                    receivedMessage = CannotConnectMessage.GetMessage(message);
                    break;

                case MessageType.UploadCommand:
                    receivedMessage = UploadMessage.GetMessage(message);
                    break;

                case MessageType.UploadFile:
                    receivedMessage = UploadFileMessage.GetMessage(message, sslStream, bytesRead);
                    break;

                case MessageType.ClipboardChanged:
                    receivedMessage = ClipboardMessage.GetMessage(message);
                    break;

                case MessageType.SharerHasLeft:
                    receivedMessage = SharerHasLeftMessage.GetMessage(message);
                    break;

                case MessageType.SharerSessionSwitch:
                    receivedMessage = SharerSessionSwitchMessage.GetMessage(message);
                    break;

                case MessageType.ChangeMonitor:
                    receivedMessage = ChangeMonitorMessage.GetMessage(message);
                    break;

                case MessageType.NoViewerLeft:
                    receivedMessage = NoViewerLeftRelayMessage.GetMessage(message);
                    break;

                case MessageType.SendCommand:
                    receivedMessage = SendCommandMessage.GetMessage(message);
                    break;

                case MessageType.CannotCaptureSession:
                    receivedMessage = CannotCaptureSessionMessage.GetMessage(message);
                    break;

                case MessageType.LicenseIsTrial:
                    receivedMessage = LicenseIsTrialMessage.GetMessage(message);
                    break;

                case MessageType.VideoQuality:
                    receivedMessage = VideoQualityMessage.GetMessage(message);
                    break;

                case MessageType.ValidatePassword:
                    receivedMessage = ValidatePasswordMessage.GetMessage(message);
                    break;

                case MessageType.RerunAsAdmin:
                    receivedMessage = RerunAsAdminMessage.GetMessage(message);
                    break;

                case MessageType.UnattendedIncomingSession:
                    receivedMessage = UnattendedIncomingSessionMessage.GetMessage(message);
                    break;

                case MessageType.UnattendedCommandEvent:
                    receivedMessage = UnattendedCommandEventMessage.GetMessage(message);
                    break;

                case MessageType.MemoryDump:
                    receivedMessage = MemoryDumpMessage.GetMessage(message);
                    break;

                case MessageType.MemoryDumpResponse:
                    receivedMessage = MemoryDumpResponseMessage.GetMessage(message);
                    break;

                case MessageType.RelayIsUpdating:
                    receivedMessage = RelayIsUpdatingMessage.GetMessage(message);
                    break;

                case MessageType.PeerInfo:
                    receivedMessage = PeerInfoMessage.GetMessage(message);
                    break;

                case MessageType.PeerUpdateStatus:
                    receivedMessage = PeerUpdateStatusMessage.GetMessage(message);
                    break;

                case MessageType.SwitchToDirectConnection:
                    receivedMessage = SwitchToDirectConnectionMessage.GetMessage(message);
                    break;

                case MessageType.ForceNextKeyFrameMessage:
                    receivedMessage = ForceNextKeyFrameMessage.GetMessage(message);
                    break;

                default:
                    Console.WriteLine("Received unknown message type: " + messageType.ToString());
                    break;
            }

            return receivedMessage != null;
        }

        /// <summary>
        /// Reads one message, and callers must check bytesRead. A short header leaves bytesRead at
        /// the count actually read and returns the six-byte header buffer. An early end of stream
        /// sets it to 0, and only a full read leaves it equal to the declared length. Unknown
        /// types, lengths over 1 MB and lengths under the header size throw instead.
        /// </summary>
        public static byte[] Read(SslStream sslStream, out int bytesRead, MessageLogger Log)
        {
            if (Log == null)
            {
                Log = new MessageLogger(Console.WriteLine);
            }

            var threadId = Thread.CurrentThread.ManagedThreadId;

            bytesRead = 0;

            var headerBuffer = new byte[CommonHeaderLength];

            bytesRead = sslStream.Read(headerBuffer, 0, CommonHeaderLength);

            if (bytesRead != CommonHeaderLength)
            {
                Log($"[{threadId}] Error - number of bytes read ({bytesRead}) is different than the common header length");
            }
            else
            {
                var messageType = ParseMessageType(headerBuffer);

                // For an undefined type, up to 100 bytes are gathered and hex-encoded into the
                // exception text so the start of the bad data shows; positions that were not read
                // stay zero in that dump.
                if (!Enum.IsDefined(typeof(MessageType), messageType))
                {
                    var buffer = new byte[100];

                    Buffer.BlockCopy(headerBuffer, 0, buffer, 0, bytesRead);

                    bytesRead += sslStream.Read(buffer, bytesRead, 100 - bytesRead);

                    var hexString = BitConverter.ToString(buffer).Replace("-", "");

                    throw new Exception("UNKNOWN MESSAGE TYPE - START OF MESSAGE: " + hexString);
                }

                var messageTypeString = Enum.GetName(typeof(MessageType), messageType);
                var totalNumberOfBytes = ParseMessageLength(headerBuffer);

                // A declared length of 1048576 passes and 1048577 throws; this cap bounds the
                // array allocated below.
                if (totalNumberOfBytes > 1048576)
                {
                    throw new Exception("Security - will not handle messages of more than 1MB");
                }

                // A length under 6 cannot include its own header, and a negative one would also
                // fail the array allocation.
                if (totalNumberOfBytes < CommonHeaderLength)
                {
                    throw new Exception("Invalid message length: " + totalNumberOfBytes);
                }

                var message = new byte[totalNumberOfBytes];
                Buffer.BlockCopy(headerBuffer, 0, message, 0, bytesRead);

                // This starts at 1 so the loop can be entered. A Read returning 0 means the stream
                // has ended and stops the loop.
                var tempBytesRead = 1;

                // For a 22-byte message, after the 6 header bytes the loop keeps reading until the
                // remaining 16 bytes are in, whatever chunk sizes Read returns.
                while ((bytesRead < totalNumberOfBytes) && (tempBytesRead > 0))
                {
                    tempBytesRead = sslStream.Read(message, bytesRead, totalNumberOfBytes - bytesRead);
                    bytesRead += tempBytesRead;
                }

                if ((bytesRead < totalNumberOfBytes) && (tempBytesRead <= 0))
                {
                    Log($"[{threadId}] Receiving bad or incomplete {messageTypeString} message ({bytesRead}/{totalNumberOfBytes} bytes) - ending connection");
                    // Zero signals the caller to drop the connection; the partly filled buffer is
                    // still returned.
                    bytesRead = 0;
                }

                return message;
            }

            return headerBuffer;
        }

        /// <summary>
        /// A 5000-byte raw message gives ceil(5000 / 1962) = 3 fragments of 1962, 1962 and 1076
        /// bytes, numbered 0 to 2, each with TotalLength 5000 and count 3. GetRawMessage always
        /// includes the six-byte header, so at least one fragment is produced.
        /// </summary>
        public virtual List<GenericMessage> SplitMessage()
        {
            var messageBytes = GetRawMessage();

            var numberSegments = (int)Math.Ceiling(messageBytes.Length / (double)FragmentMessage.MaxDataLength);

            var fragmentedMessages = new List<GenericMessage>(numberSegments);

            // One hash of the full raw bytes is computed up front and shared by every fragment, so
            // all slices of one message carry the same value.
            var sha256 = SecretHelper.ComputeSha256Hash(messageBytes);

            var offset = 0;
            for (var i = 0; i < numberSegments; i++)
            {
                var toCopy = messageBytes.Length - offset;

                var length = toCopy < FragmentMessage.MaxDataLength ? toCopy : FragmentMessage.MaxDataLength;

                var dataBuffer = new byte[length];

                Buffer.BlockCopy(messageBytes, offset, dataBuffer, 0, length);

                var fragmentedMessage = new FragmentMessage(sha256, messageBytes.Length, i, numberSegments, dataBuffer, length);

                fragmentedMessages.Add(fragmentedMessage);

                offset += length;
            }

            return fragmentedMessages;
        }
    }
}
