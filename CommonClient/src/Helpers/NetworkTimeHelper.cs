/*
 * Measures how far this machine's UTC clock is from a time server, using one SNTP request and
 * reply over UDP. The server comes from the REMOTESUPPORT_TIME_SERVER environment variable as host
 * or host:port; if it is unset, the public NTP pool on port 123 is used. The two timestamp helpers
 * convert between DateTime and the NTP format: big-endian seconds since 1900 followed by a 32-bit
 * fraction of a second.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Common.Client.Helpers
{
    public static class NetworkTimeHelper
    {
        private const string DefaultTimeServer = "pool.ntp.org";
        private const int DefaultPort = 123;
        private const int TimeoutInMs = 3000;
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Offset (ms) to add to this machine's UTC clock to get the time server's clock
        public static double GetTimeOffsetInMs()
        {
            var server = Environment.GetEnvironmentVariable("REMOTESUPPORT_TIME_SERVER");
            if (string.IsNullOrEmpty(server))
            {
                server = DefaultTimeServer;
            }

            var host = server;
            var port = DefaultPort;
            var separatorIndex = server.LastIndexOf(':');
            // Requires a position above 0, so a leading colon is not treated as a separator. A
            // port that is not a number makes int.Parse throw.
            if (separatorIndex > 0)
            {
                host = server.Substring(0, separatorIndex);
                port = int.Parse(server.Substring(separatorIndex + 1));
            }

            var request = new byte[48];
            request[0] = 0x1B; // LI 0, version 3, mode 3 (client)

            using (var udpClient = new UdpClient())
            {
                // If no reply comes within 3 seconds, Receive throws a SocketException.
                udpClient.Client.ReceiveTimeout = TimeoutInMs;
                udpClient.Connect(host, port);

                var sentTime = DateTime.UtcNow;
                // The transmit timestamp goes at byte 40. sentTime is also kept locally for the
                // offset formula.
                WriteTimestamp(request, 40, sentTime);
                udpClient.Send(request, request.Length);

                var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                var response = udpClient.Receive(ref remoteEndPoint);
                var receivedTime = DateTime.UtcNow;

                if (response.Length < 48)
                {
                    throw new InvalidOperationException("Invalid answer from time server " + server);
                }

                // Bytes 32 and 40 of the reply hold the server's receive and transmit timestamps.
                var serverReceivedTime = ReadTimestamp(response, 32);
                var serverSentTime = ReadTimestamp(response, 40);

                // Averages the two one-way differences so the network delay cancels out. Example:
                // sent at 0 ms, server receives at 105, server sends at 106, reply arrives at 10
                // gives ((105 - 0) + (106 - 10)) / 2 = 100.5 ms.
                return ((serverReceivedTime - sentTime).TotalMilliseconds + (serverSentTime - receivedTime).TotalMilliseconds) / 2;
            }
        }

        private static DateTime ReadTimestamp(byte[] data, int offset)
        {
            ulong seconds = (ulong)data[offset] << 24 | (ulong)data[offset + 1] << 16 | (ulong)data[offset + 2] << 8 | data[offset + 3];
            ulong fraction = (ulong)data[offset + 4] << 24 | (ulong)data[offset + 5] << 16 | (ulong)data[offset + 6] << 8 | data[offset + 7];
            // The fraction counts units of 1/2^32 second, so 0x80000000 adds 500 ms.
            return NtpEpoch.AddMilliseconds(seconds * 1000 + fraction * 1000.0 / 0x100000000L);
        }

        private static void WriteTimestamp(byte[] data, int offset, DateTime time)
        {
            var milliseconds = (time - NtpEpoch).TotalMilliseconds;
            var seconds = (ulong)(milliseconds / 1000);
            // Keeps the part below one second and scales it to 2^32 units. Example: 1500 ms gives
            // seconds 1 and fraction 2^31.
            var fraction = (ulong)((milliseconds % 1000) * 0x100000000L / 1000);
            for (int i = 0; i < 4; i++)
            {
                // Big-endian: byte i counted from the least significant end goes to offset + 3 -
                // i.
                data[offset + 3 - i] = (byte)(seconds >> (8 * i));
                data[offset + 7 - i] = (byte)(fraction >> (8 * i));
            }
        }
    }
}
