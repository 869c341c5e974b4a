/*
 * Exchanges a peer's public and private endpoints, a ClientId Guid and an EncryptionKey. The
 * layout is the common header, then the public and private address byte counts as big-endian pairs
 * at 6 and 8. The public port sits at 10, the private port at 14 and ClientId at 18. The key
 * follows as 64 ASCII bytes at 34, then the public address bytes from 98 and the private ones
 * after them.
 */
using System;
using System.Net;
using System.Text;

namespace Common.Client.Messages
{
    public class PeerInfoMessage : GenericMessage
    {
        public int PublicPort = 0;
        public int PrivatePort = 0;

        public IPAddress PublicIpAddress = IPAddress.None;
        public IPAddress PrivateIpAddress = IPAddress.None;

        public Guid ClientId = Guid.Empty;
        public string EncryptionKey = string.Empty;

        public PeerInfoMessage(
            IPAddress publicIpAddress,
            int publicPort,
            IPAddress privateIpAddress,
            int privatePort,
            string encryptionKey,
            Guid? clientId = null)
        {
            // A null public address keeps the IPAddress.None default and a null clientId keeps
            // Guid.Empty; the private address is stored as given.
            if (publicIpAddress != null)
            {
                PublicIpAddress = publicIpAddress;
            }
            PublicPort = publicPort;

            PrivateIpAddress = privateIpAddress;
            PrivatePort = privatePort;

            EncryptionKey = encryptionKey;

            if (clientId != null)
            {
                ClientId = clientId.Value;
            }
        }

        public override MessageType Type => MessageType.PeerInfo;

        public override byte[] GetRawMessage()
        {
            // A null PublicIpAddress is sent as one zero byte. GetMessage turns that back into
            // IPAddress.None, because it builds an address only from more than one byte.
            var publicAddressBytes = PublicIpAddress?.GetAddressBytes() ?? new byte[1];
            var publicPortBytes = BitConverter.GetBytes(PublicPort);

            // PrivateIpAddress is dereferenced directly, so it must be non-null here.
            var privateAddressBytes = PrivateIpAddress.GetAddressBytes();
            var privatePortBytes = BitConverter.GetBytes(PrivatePort);

            // The fixed part is 6 + 2 + 2 + 4 + 4 + 16 + 64 = 98 bytes; two IPv4 addresses make
            // 106 bytes and two IPv6 addresses 130.
            var messageLength = CommonHeaderLength + 2 + 2 + 4 + 4 + 16 + 64 + publicAddressBytes.Length + privateAddressBytes.Length;
            var message = new byte[messageLength];

            message[1] = (byte)MessageType.PeerInfo;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

            message[6] = (byte)(publicAddressBytes.Length / 256);
            message[7] = (byte)(publicAddressBytes.Length % 256);
            message[8] = (byte)(privateAddressBytes.Length / 256);
            message[9] = (byte)(privateAddressBytes.Length % 256);

            Buffer.BlockCopy(publicPortBytes, 0, message, 10, 4);
            Buffer.BlockCopy(privatePortBytes, 0, message, 14, 4);

            Buffer.BlockCopy(ClientId.ToByteArray(), 0, message, 18, 16);

            // The key must encode to at least 64 ASCII bytes or BlockCopy throws; anything past 64
            // bytes is dropped.
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(EncryptionKey), 0, message, 34, 64);

            Buffer.BlockCopy(publicAddressBytes, 0, message, 98, publicAddressBytes.Length);

            Buffer.BlockCopy(privateAddressBytes, 0, message, 98 + publicAddressBytes.Length, privateAddressBytes.Length);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            if (message.Length < 98)
            {
                return null;
            }

            var guidBytes = new byte[16];

            var publicPort = BitConverter.ToInt32(message, 10);
            var privatePort = BitConverter.ToInt32(message, 14);
            var publicAddressLength = (message[6] * 256) + message[7];
            var privateAddressLength = (message[8] * 256) + message[9];

            // Counts of 4 and 4 need at least 106 bytes; a smaller buffer returns null.
            if (98 + publicAddressLength + privateAddressLength > message.Length)
            {
                return null;
            }

            var publicAddressBytes = new byte[publicAddressLength];
            var privateAddressBytes = new byte[privateAddressLength];

            Buffer.BlockCopy(message, 18, guidBytes, 0, 16);

            var encryptionKey = Encoding.ASCII.GetString(message, 34, 64);

            Buffer.BlockCopy(message, 98, publicAddressBytes, 0, publicAddressLength);
            Buffer.BlockCopy(message, 98 + publicAddressLength, privateAddressBytes, 0, privateAddressLength);

            var id = new Guid(guidBytes);
            var pub = IPAddress.None;

            if (publicAddressBytes.Length > 1)
            {
                pub = new IPAddress(publicAddressBytes);
            }

            // IPAddress accepts only 4 or 16 bytes, so any other private address length throws
            // ArgumentException here.
            var priv = new IPAddress(privateAddressBytes);

            return new PeerInfoMessage(pub, publicPort, priv, privatePort, encryptionKey, id);
        }

        public override string ToString()
        {
            return $"[clientid: {ClientId}, public endpoint: {PublicIpAddress}:{PublicPort}, private endpoint: {PrivateIpAddress}:{PrivatePort}]";
        }
    }
}
