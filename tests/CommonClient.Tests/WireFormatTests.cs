/*
 * Round-trip and stream-reading tests for the message wire format. Each listed message is turned
 * into raw bytes, and the header is checked for the length and type. The bytes then go through the
 * relay parser, the direct parser or the type's own GetMessage, and are rebuilt to the same bytes.
 * Stream tests use Send to open a loopback TLS pair with a self-signed certificate, write bytes on
 * the server side and read them back with GenericMessage.Read. The fragment test feeds split
 * frames, one set of them corrupted, to FragmentMessageHelper and expects only the intact frame to
 * come back whole.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Common.Client;
using Common.Client.Helpers;
using Common.Client.Messages;
using Xunit;

namespace CommonClient.Tests
{
    public class WireFormatTests
    {
        /// <summary>
        /// A fixed SHA-256 hash of a one-byte array, used wherever an Ack or Fragment message needs
        /// a hash value.
        /// </summary>
        static readonly string Sha = SecretHelper.ComputeSha256Hash(new byte[] { 1 });

        // message, parsed by TryParse (relay), parsed by TryParseDirectMessage
        public static IEnumerable<object[]> Messages => new List<object[]>
        {
            new object[] { new SharerConnectionMessage("room", "bob", true), true, false },
            new object[] { new ViewerConnectionMessage("room", "bob", 42, "machine", "pc", "web", "pw", 1), true, false },
            new object[] { new KeyboardInputMessage(65, true, false, true, true, 0, true, "é", OperatingSystemName.MacOs), true, false },
            new object[] { new MouseInputMessage(2, 0.25f, 0.75f), true, false },
            new object[] { new ChatMessage("alice", "hi ü"), true, false },
            new object[] { new GetRoomUsernamesMessage(GetRoomUsernamesReason.UpdateRoomUserList, new List<string> { "a", "b" }), true, false },
            new object[] { new SharerMouseMessage(CursorType.IBeam, 0.5f, 0.1f), true, false },
            new object[] { new SharerInfoMessage(SharerInfoMessageType.Answer, Guid.NewGuid(), "[S]\nk=v", true, OperatingSystemName.MacOs), true, false },
            new object[] { new CannotConnectMessage(CannotConnectReason.InvalidPassword), true, false },
            new object[] { new UploadMessage(UploadAction.Send, 7, 123456789012, "f.txt", true), true, false },
            new object[] { new UploadFileMessage(7, 3, new byte[] { 1, 2, 3 }, 3), true, false },
            new object[] { new ClipboardMessage("clip"), true, false },
            new object[] { new SharerHasLeftMessage(), true, false },
            new object[] { new SharerSessionSwitchMessage(7), true, false },
            new object[] { new ChangeMonitorMessage(), true, false },
            new object[] { new NoViewerLeftRelayMessage(), true, false },
            new object[] { new SendCommandMessage((CommandName)3, (WindowsKeys)65, "a"), true, false },
            new object[] { new SendCommandMessage((CommandName)2), true, false },
            new object[] { new CannotCaptureSessionMessage(), true, false },
            new object[] { new LicenseIsTrialMessage(12), true, false },
            new object[] { new VideoQualityMessage(VideoQualityMessage.VideoQuality.Low), true, false },
            new object[] { new ValidatePasswordMessage("pw", true), true, false },
            new object[] { new RerunAsAdminMessage("admin", "pw", Guid.NewGuid(), true, RerunAsAdminMessage.Statuses.Success), true, false },
            new object[] { new UnattendedIncomingSessionMessage(), true, false },
            new object[] { new UnattendedCommandEventMessage(Guid.NewGuid().ToString(), "client", TextType.ErrorOutput, "out", "/tmp", 9), true, false },
            new object[] { new MemoryDumpMessage("key"), true, false },
            new object[] { new MemoryDumpResponseMessage("dump"), true, false },
            new object[] { new RelayIsUpdatingMessage(), true, false },
            new object[] { new PeerInfoMessage(IPAddress.Parse("1.2.3.4"), 5000, IPAddress.Parse("10.0.0.2"), 5001, SecretHelper.AESEncryption.GetEncryptionKey(), Guid.NewGuid()), true, false },
            new object[] { new PeerUpdateStatusMessage(Guid.NewGuid(), true), true, false },
            new object[] { new SwitchToDirectConnectionMessage(true), true, false },
            new object[] { new ForceNextKeyFrameMessage(), true, false },
            new object[] { new ScreenFrameMessage(4, 9, true, 8, DateTime.UtcNow, new byte[] { 1, 2, 3, 4 }), true, true },
            new object[] { new AckMessage(Sha), false, true },
            new object[] { new HolePunchMessage(), false, true },
            new object[] { new KeepAliveMessage(), false, true },
            new object[] { new FragmentMessage(Sha, 10, 0, 1, new byte[10], 10), false, true },
            new object[] { new EncryptedMessage(new KeepAliveMessage()), false, true },
            new object[] { new UnattendedInitializationMessage("id", "pc"), false, false },
            new object[] { new UnattendedKeepAliveMessage(), false, false },
        };

        /// <summary>
        /// Each row gives a message and whether TryParse and TryParseDirectMessage must accept it;
        /// a type may be accepted by one, both or neither.
        /// </summary>
        [Theory]
        [MemberData(nameof(Messages))]
        public void EveryMessageBuildsAndParsesBackToTheSameBytes(GenericMessage message, bool relay, bool direct)
        {
            var raw = message.GetRawMessage();
            // The header carries the total message length, so it must equal the whole array's
            // length, header included.
            Assert.Equal(raw.Length, GenericMessage.ParseMessageLength(raw));
            Assert.Equal(message.Type, GenericMessage.ParseMessageType(raw));

            // TryParse is given no stream and the full length as bytes already read, so it has to
            // work from the array alone.
            Assert.Equal(relay, GenericMessage.TryParse(raw, null, raw.Length, out var viaRelay));
            Assert.Equal(direct, GenericMessage.TryParseDirectMessage(raw, out var viaDirect));
            // When neither parser accepts the bytes (the two unattended rows), the type's public
            // static GetMessage(byte[]) is found by reflection and invoked with a null target; a
            // type in that case without such a method would fail here.
            var parsed = viaRelay ?? viaDirect ?? (GenericMessage)message.GetType().GetMethod("GetMessage").Invoke(null, new object[] { raw });

            Assert.IsType(message.GetType(), parsed);
            // Identical bytes after rebuilding show that no field was lost or changed in the round
            // trip.
            Assert.Equal(raw, parsed.GetRawMessage());
        }

        [Fact]
        public void TextsLongerThanTheirTwoByteLengthComeBackWhole()
        {
            // 'é' takes two bytes in both UTF-8 and UTF-16, so 40000 of them make 80000 bytes,
            // more than the 65535 that a two-byte length can count.
            var text = new string('é', 40000);
            var chat = (ChatMessage)ChatMessage.GetMessage(new ChatMessage("alice", text).GetRawMessage());
            Assert.Equal(("alice", text), (chat.Username, chat.Text));
            Assert.Equal(text, ((ClipboardMessage)ClipboardMessage.GetMessage(new ClipboardMessage(text).GetRawMessage())).Content);
            Assert.Equal(text, ((MemoryDumpResponseMessage)MemoryDumpResponseMessage.GetMessage(new MemoryDumpResponseMessage(text).GetRawMessage())).Dump);
            var output = (UnattendedCommandEventMessage)UnattendedCommandEventMessage.GetMessage(
                new UnattendedCommandEventMessage(Guid.NewGuid().ToString(), "client", TextType.StandardOutput, text, "/tmp").GetRawMessage());
            Assert.Equal((text, "/tmp"), (output.Text, output.WorkingDirectory));
        }

        [Fact]
        public void EncryptedMessageOpensOnlyWithTheSendersKey()
        {
            var holePunch = new HolePunchMessage();
            // An EncryptedMessage must be recognised by the direct parser before any key is
            // applied.
            Assert.True(GenericMessage.TryParseDirectMessage(new EncryptedMessage(holePunch).GetRawMessage(), out var received));
            var encrypted = Assert.IsType<EncryptedMessage>(received);

            // The test relies on GetEncryptionKey returning the key that the EncryptedMessage
            // constructor encrypted with.
            Assert.True(encrypted.TryDecryptMessage(SecretHelper.AESEncryption.GetEncryptionKey(), out var decrypted));
            Assert.Equal(holePunch.HolePunchId, Assert.IsType<HolePunchMessage>(decrypted).HolePunchId);
            // A different key of the same length must make decryption report failure rather than
            // hand back a message.
            Assert.False(encrypted.TryDecryptMessage(new string('A', 64), out _));
        }

        [Fact]
        public void UnknownTypeAndShortMessagesAreNotParsed()
        {
            var unknown = new ChatMessage("a", "b").GetRawMessage();
            // Byte 1 of the header holds the message type, as Header below lays it out, and no
            // message type uses 99.
            unknown[1] = 99;
            Assert.False(GenericMessage.TryParse(unknown, null, unknown.Length, out _));
            Assert.False(GenericMessage.TryParseDirectMessage(unknown, out _));

            var keyboard = new KeyboardInputMessage(65, false, false, false, false, 0, false, "abc").GetRawMessage();
            // The keyboard message is cut by two bytes and passed with zero bytes read, so the
            // relay parser has too little to build it.
            Assert.False(GenericMessage.TryParse(keyboard.Take(keyboard.Length - 2).ToArray(), null, 0, out _));
            var fragment = new FragmentMessage(Sha, 10, 0, 1, new byte[10], 10).GetRawMessage();
            // Only the first 80 bytes of the fragment are passed, short of its full length.
            Assert.False(GenericMessage.TryParseDirectMessage(fragment.Take(80).ToArray(), out _));
        }

        static readonly X509Certificate2 Certificate = CreateCertificate();

        /// <summary>
        /// Creates a self-signed ECDSA P-256 certificate for CN=localhost, valid from a day before
        /// to a day after now, so small clock differences don't matter; CreateSelfSigned attaches
        /// the private key, so the certificate can still serve after the key object is disposed.
        /// </summary>
        static X509Certificate2 CreateCertificate()
        {
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
                return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            }
        }

        // Server side writes the given bytes then closes; the client side is returned for reading
        static SslStream Send(params byte[][] chunks)
        {
            // Port 0 lets the system pick a free port, and the listener is stopped once its single
            // client has been accepted.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var server = new SslStream(listener.AcceptTcpClient().GetStream());
            listener.Stop();

            // The client accepts only this exact certificate, by its hash, because a self-signed
            // certificate has no chain to validate.
            var clientStream = new SslStream(client.GetStream(), false, (s, cert, chain, errors) => cert.GetCertHashString() == Certificate.GetCertHashString());
            // Both handshakes run at once, because each side waits on the other's messages and
            // running them one after the other would hang.
            Task.WaitAll(server.AuthenticateAsServerAsync(Certificate), clientStream.AuthenticateAsClientAsync("localhost"));

            // The server writes in the background so that the caller can read at the same time; a
            // large write could otherwise stall once the socket buffers fill.
            Task.Run(() =>
            {
                foreach (var chunk in chunks)
                {
                    server.Write(chunk);
                }
                // ShutdownAsync sends the TLS close notification so the client sees a clean end of
                // stream after the last chunk.
                server.ShutdownAsync().Wait();
                server.Dispose();
            });
            return clientStream;
        }

        [Fact]
        public void ReadTakesWholeMessagesFromTheStream()
        {
            // 200000 random bytes make messages far larger than a 16 KB TLS record, so Read has to
            // gather each one over many reads.
            var frameData = RandomNumberGenerator.GetBytes(200000);
            var sent = new GenericMessage[]
            {
                new ChatMessage("alice", "hello"),
                new ScreenFrameMessage(frameData.Length, 1, true, 1, DateTime.UtcNow, frameData),
                new UploadFileMessage(1, 0, frameData, UploadFileMessage.MaxFilePartLength),
            };

            using (var stream = Send(sent.Select(m => m.GetRawMessage()).ToArray()))
            {
                foreach (var message in sent)
                {
                    // Each Read call must return exactly one message, with bytesRead equal to its
                    // length, even though all three were written back to back.
                    var raw = GenericMessage.Read(stream, out var bytesRead, null);
                    Assert.Equal(raw.Length, bytesRead);
                    Assert.True(GenericMessage.TryParse(raw, stream, bytesRead, out var parsed));
                    Assert.Equal(message.GetRawMessage(), parsed.GetRawMessage());
                }
            }
        }

        /// <summary>
        /// Rows are bytes to send and the text the thrown error must contain: unknown type 99; a
        /// declared length of 1048577, one byte over 1 MiB; a length of 5, shorter than the 6-byte
        /// header; 50 bytes declared but only 26 sent; and a 3-byte stream shorter than a header.
        /// For the last two, null means Read must return without throwing.
        /// </summary>
        public static IEnumerable<object[]> BadStreams => new List<object[]>
        {
            new object[] { Header(99, 10).Concat(new byte[200]).ToArray(), "UNKNOWN MESSAGE TYPE" },
            new object[] { Header(8, 1048577), "1MB" },
            new object[] { Header(8, 5), "Invalid message length" },
            new object[] { Header(8, 50).Concat(new byte[20]).ToArray(), null },
            new object[] { new byte[] { 0, 8, 1 }, null },
        };

        /// <summary>
        /// The header is a zero byte, the type byte, then the total length as four bytes in the
        /// machine's byte order from BitConverter.
        /// </summary>
        static byte[] Header(byte type, int length)
        {
            return new byte[] { 0, type }.Concat(BitConverter.GetBytes(length)).ToArray();
        }

        [Theory]
        [MemberData(nameof(BadStreams))]
        public void ReadRefusesBadOrIncompleteMessages(byte[] sent, string error)
        {
            using (var stream = Send(sent))
            {
                if (error != null)
                {
                    // ThrowsAny accepts any exception type, so only the message text is checked.
                    Assert.Contains(error, Assert.ThrowsAny<Exception>(() => GenericMessage.Read(stream, out _, null)).Message);
                }
                else
                {
                    GenericMessage.Read(stream, out var bytesRead, null);
                    // When the stream closes before a whole message arrives, Read is expected to
                    // report fewer bytes than a header rather than the partial count.
                    Assert.True(bytesRead < GenericMessage.CommonHeaderLength);
                }
            }
        }

        [Fact]
        public void FragmentsComeBackWholeOutOfOrderAndTamperedOnesAreDropped()
        {
            var data = RandomNumberGenerator.GetBytes(10000);
            var message = new ScreenFrameMessage(data.Length, 5, false, 4, DateTime.UtcNow, data);
            // The tampered set is another frame with id 6 and the same data, so its fragments
            // differ from those of the intact frame and cannot complete it.
            var tampered = new ScreenFrameMessage(data.Length, 6, false, 4, DateTime.UtcNow, data).SplitMessage();
            var fragments = message.SplitMessage();
            // 10000 bytes of frame data split into six fragments.
            Assert.Equal(6, fragments.Count);

            var restored = new BlockingCollection<byte[]>();
            var logs = new ConcurrentQueue<string>();
            var cancellation = new CancellationTokenSource();
            // The helper logs through the first callback and hands each rebuilt message to the
            // second; the cancellation source is passed by reference.
            var helper = new FragmentMessageHelper(logs.Enqueue, restored.Add, ref cancellation);
            try
            {
                // All tampered fragments come first, the third one corrupted, then the intact
                // frame's fragments in reverse order, to check that order does not matter.
                foreach (var fragment in tampered.Select((f, i) => i == 2 ? Corrupt(f) : f).Concat(Enumerable.Reverse(fragments)))
                {
                    // Each fragment goes through the direct parser first, as it would when read
                    // from the network.
                    Assert.True(GenericMessage.TryParseDirectMessage(fragment.GetRawMessage(), out var parsed));
                    helper.FragmentMessages.Add((FragmentMessage)parsed);
                }

                // Exactly one message must come back, the intact frame, and no second one within
                // 200 ms, because the tampered frame is missing a valid fragment; the bad fragment
                // must be logged as not matching its hash.
                Assert.True(restored.TryTake(out var whole, 5000));
                Assert.Equal(message.GetRawMessage(), whole);
                Assert.False(restored.TryTake(out _, 200));
                Assert.Contains(logs, l => l.Contains("does not match its hash"));
            }
            finally
            {
                // Stopped in finally, so the helper's work ends even when an assertion fails.
                helper.Stop();
            }
        }

        static GenericMessage Corrupt(GenericMessage fragment)
        {
            var raw = fragment.GetRawMessage();
            // Flipping every bit of byte 100 changes the content while keeping the length, so
            // GetMessage still builds a fragment that no longer matches its hash.
            raw[100] ^= 0xFF;
            return FragmentMessage.GetMessage(raw);
        }
    }
}
