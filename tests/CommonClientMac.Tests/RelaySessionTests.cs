/*
 * Runs NetworkManager peers against a relay process to check, end to end, joining and leaving,
 * chat, input and cursor messages, screen frames, file uploads, reconnection and certificate
 * checks. Each Peer hands itself in as the message processor and as the chat and status display,
 * so everything it receives lands in one locked list that the tests poll with Until, which fails
 * after 15 seconds. Most tests use the shared relay whose port and host come from environment
 * variables. RelayProcess starts a private relay on a free port when a test must stop it or give
 * it another certificate. Every test gets a fresh room id, so peers from different tests never
 * meet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Common.Client;
using Common.Client.Interfaces;
using Common.Client.Mac;
using Common.Client.Messages;
using Common.Client.Models;
using Common.Client.Settings;
using Xunit;
using Role = Common.Client.Models.ConnectionInfo.ConnectionRole;

namespace CommonClientMac.Tests
{
    /// <summary>
    /// Relay sessions, chat and file transfer through NetworkManager and the relay stand-in that the test command starts
    /// </summary>
    public class RelaySessionTests
    {
        /// <summary>
        /// The chat line each peer gets on connecting; a reconnect adds a second one.
        /// </summary>
        private const string Connected = "System: Connected to the relay server.";
        /// <summary>
        /// Port of the shared relay, or 0 when the variable is unset.
        /// </summary>
        private static readonly int SharedPort = int.Parse(Environment.GetEnvironmentVariable("REMOTESUPPORT_TEST_RELAY_PORT") ?? "0");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own room.
        /// </summary>
        private readonly string room = Guid.NewGuid().ToString("N");

        /// <summary>
        /// One side of a session, as the app hands itself in to NetworkManager
        /// </summary>
        private sealed class Peer : IProcessMessage, IDisplayChatMessage, IDisplayStatusMessage, IDisposable
        {
            /// <summary>
            /// Filled from the network side and read by the test thread, so every access takes the
            /// lock.
            /// </summary>
            private readonly List<object> seen = new List<object>();
            public readonly NetworkManager Network;

            public Peer(Role role, string room, string name, int port = 0)
            {
                // A port of 0 means the shared relay.
                var info = new ConnectionInfo { Role = role, RoomId = room, Username = name, Port = port == 0 ? SharedPort : port };
                info.RelayHostname = Environment.GetEnvironmentVariable("REMOTESUPPORT_TEST_RELAY_HOST") ?? "localhost";
                // The peer fills three of the roles itself, so messages, chat lines and status
                // lines all reach seen.
                Network = new NetworkManager(info, this, new FileUploadHelperMac(), new DesktopHelperMac(), this, this);
            }

            /// <summary>
            /// Returns the peer so that construction, connection and using fit on one line.
            /// </summary>
            public Peer Connect()
            {
                Network.Connect();
                return this;
            }

            public void ProcessMessage(GenericMessage message)
            {
                // Chat is stored as "name: text" strings, the same form as displayed chat lines,
                // so WaitFor(string) finds both; other messages are stored as objects.
                if (message is ChatMessage chat)
                {
                    DisplayChatMessage(chat.Username, chat.Text);
                    return;
                }
                lock (seen) seen.Add(message);
            }

            public void DisplayChatMessage(string username, string text, bool isBold = false)
            {
                lock (seen) seen.Add(username + ": " + text);
            }

            public void DisplayStatusMessage(string text, ArgbColor color = null)
            {
                // The prefix keeps status lines apart from chat and system lines.
                lock (seen) seen.Add("status: " + text);
            }

            public int Count<T>(Func<T, bool> match = null)
            {
                // A null match counts every entry of type T.
                lock (seen) return seen.OfType<T>().Count(match ?? (_ => true));
            }

            public T WaitFor<T>(Func<T, bool> match = null)
            {
                // Waits until one entry matches, then returns the first match.
                Until(() => Count(match) > 0, typeof(T).Name);
                lock (seen) return seen.OfType<T>().First(match ?? (_ => true));
            }

            public void WaitFor(string line)
            {
                Until(() => Count<string>(s => s == line) > 0, line);
            }

            public void Dispose()
            {
                // Disconnects; tests also call this early to make a peer leave, and using calls it
                // again at the end.
                Network.Disconnect();
            }
        }

        /// <summary>
        /// Polls every 20 ms and fails the test after 15 s, naming what it was waiting for.
        /// </summary>
        private static void Until(Func<bool> condition, string what = null)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// A relay stand-in of the test's own (to stop and start it, or to give it another certificate)
        /// </summary>
        private sealed class RelayProcess : IDisposable
        {
            private readonly string certificate, key;
            private Process process;
            public readonly int Port;

            /// <summary>
            /// Port 0 makes the system pick a free port, which is released at once so the relay can
            /// bind it and kept so a restart uses the same port.
            /// </summary>
            public RelayProcess(string certificate, string key)
            {
                this.certificate = certificate;
                this.key = key;
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                Start();
            }

            public void Start()
            {
                var listening = new ManualResetEventSlim();
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
                // The arguments are the relay dll named by the environment, then the port,
                // certificate file and key file.
                foreach (var arg in new[] { Environment.GetEnvironmentVariable("REMOTESUPPORT_TEST_RELAY_DLL"), Port.ToString(), certificate, key })
                {
                    start.ArgumentList.Add(arg);
                }
                process = Process.Start(start);
                // The handler is attached before BeginOutputReadLine starts reading, so the first
                // lines are not missed; any line containing "listening" marks the relay as ready.
                process.OutputDataReceived += (_, e) => { if (e.Data != null && e.Data.Contains("listening")) listening.Set(); };
                process.BeginOutputReadLine();
                // Fails the test if the relay is not listening within 15 s.
                Assert.True(listening.Wait(TimeSpan.FromSeconds(15)), "relay did not start");
            }

            public void Stop()
            {
                process.Kill();
                // Waits for the exit so the port is free before Start runs again.
                process.WaitForExit();
            }

            public void Dispose()
            {
                Stop();
            }
        }

        [Fact]
        public void ViewerJoinsTheSharerRoomAndLearnsWhenTheSharerLeaves()
        {
            using var sharer = new Peer(Role.Sharer, room, "alice").Connect();
            using var viewer = new Peer(Role.Viewer, room, "bob").Connect();

            sharer.WaitFor(Connected);
            viewer.WaitFor(Connected);
            // Only the viewer is told to wait; the sharer gets no status line, as checked below.
            viewer.WaitFor("status: Please wait until a screen is shared.");
            sharer.WaitFor("System: bob has joined the room.");
            var answer = viewer.WaitFor<GetRoomUsernamesMessage>();
            Assert.Equal(GetRoomUsernamesReason.UpdateRoomUserList, answer.Reason);
            // The user list names the sharer first, then the viewer.
            Assert.Equal(new[] { "alice", "bob" }, answer.RoomUsernames);
            Assert.Equal(0, sharer.Count<string>(s => s.StartsWith("status:")));

            // The sharer leaves early, and the viewer then sees the leave line and a
            // SharerHasLeftMessage.
            sharer.Dispose();
            viewer.WaitFor("System: alice has left the room.");
            viewer.WaitFor<SharerHasLeftMessage>();
        }

        [Fact]
        public void ChatAndInputCrossTheRelayIntactAndAreCounted()
        {
            using var sharer = new Peer(Role.Sharer, room, "alice").Connect();
            using var viewer = new Peer(Role.Viewer, room, "bob").Connect();
            sharer.WaitFor("System: bob has joined the room.");
            viewer.WaitFor<GetRoomUsernamesMessage>();

            // The counters are read after joining, so only the chat below moves them.
            var uploaded = viewer.Network.NbBytesUploaded;
            var downloaded = sharer.Network.NbBytesDownloaded;
            var chat = new ChatMessage("bob", "héllo alice");
            viewer.Network.SendMessage(chat);
            sharer.WaitFor("bob: héllo alice");
            // Both sides count exactly the raw message length; the é makes the text non-ASCII.
            Assert.Equal(uploaded + chat.GetRawMessage().Length, viewer.Network.NbBytesUploaded);
            Assert.Equal(downloaded + chat.GetRawMessage().Length, sharer.Network.NbBytesDownloaded);

            sharer.Network.SendMessage(new ChatMessage("alice", "hi bob"));
            viewer.WaitFor("alice: hi bob");

            // Key 65 with shift, alt and caps lock set and input Ä; the 0 and the operating system
            // name are not checked below.
            viewer.Network.SendMessage(new KeyboardInputMessage(65, true, false, true, false, 0, true, "Ä", OperatingSystemName.Windows));
            viewer.Network.SendMessage(new MouseInputMessage(3, 0.25f, 0.75f));
            sharer.Network.SendMessage(new SharerMouseMessage(CursorType.Hand, 0.5f, 0.125f));
            var key = sharer.WaitFor<KeyboardInputMessage>();
            Assert.Equal((65, true, false, true, false, true, "Ä"), (key.KeyCode, key.Shift, key.Control, key.Alt, key.Command, key.IsCapsLocked, key.Input));
            var mouse = sharer.WaitFor<MouseInputMessage>();
            // The mouse action crosses as a byte.
            Assert.Equal(((byte)3, 0.25f, 0.75f), (mouse.Action, mouse.ViewerPourcentageWidth, mouse.ViewerPourcentageHeight));
            var cursor = viewer.WaitFor<SharerMouseMessage>();
            Assert.Equal((CursorType.Hand, 0.5f, 0.125f), (cursor.CursorType, cursor.PourcentageWidth, cursor.PourcentageHeight));

            viewer.Dispose();
            sharer.WaitFor("System: bob has left the room.");
            // Once its last viewer is gone, the sharer gets a NoViewerLeftRelayMessage.
            sharer.WaitFor<NoViewerLeftRelayMessage>();
        }

        [Fact]
        public void ScreenshotEncoderSendsItsFramesThroughTheRelay()
        {
            using var sharer = new Peer(Role.Sharer, room, "alice").Connect();
            using var viewer = new Peer(Role.Viewer, room, "bob").Connect();
            sharer.WaitFor("System: bob has joined the room.");

            // The video settings are set before the encoder is made.
            VideoSettings.Init(320, 240);
            using (var encoder = new MacScreenshotEncoder(sharer.Network, null))
            {
                // A uniform grey picture of 320 by 240 with four bytes per pixel, for which Encode
                // answers 0; the encoder is disposed before the viewer side is checked.
                Assert.Equal(0, encoder.Encode(Enumerable.Repeat((byte)128, 320 * 240 * 4).ToArray(), 320, 240, 0, true));
            }
            var frame = viewer.WaitFor<ScreenFrameMessage>();
            // The only frame sent is a key frame, and its data length matches the length it
            // states.
            Assert.True(frame.IsKeyFrame);
            Assert.Equal(frame.FrameLength, frame.Data.Length);
        }

        [Fact]
        public void RelayRefusesASecondSharerAndATakenUsername()
        {
            using var sharer = new Peer(Role.Sharer, room, "alice").Connect();
            using var viewer = new Peer(Role.Viewer, room, "bob").Connect();
            using var secondSharer = new Peer(Role.Sharer, room, "carol").Connect();
            using var secondBob = new Peer(Role.Viewer, room, "bob").Connect();

            var refusal = secondSharer.WaitFor<CannotConnectMessage>();
            // The second sharer is turned away with this exact text.
            Assert.Equal("A session is already being shared in this room. Please close the current sharing client to share your screen.", refusal.GetTextReason());
            // A second viewer with a taken name gets UsernameAlreadyUsed.
            Assert.Equal(GetRoomUsernamesReason.UsernameAlreadyUsed, secondBob.WaitFor<GetRoomUsernamesMessage>().Reason);
            // The refused sharer never shows up on the first sharer's side.
            Assert.Equal(0, sharer.Count<string>(s => s.Contains("carol")));
        }

        [Fact]
        public void UploadedFilesAreWrittenOnTheDesktopAndACancelledOneIsNot()
        {
            var home = Directory.CreateTempSubdirectory().FullName;
            var desktop = Directory.CreateDirectory(Path.Combine(home, "Desktop")).FullName;
            // HOME points at a temporary home, so uploads land in its Desktop folder, which is the
            // folder the checks read.
            Environment.SetEnvironmentVariable("HOME", home);
            var source = Directory.CreateTempSubdirectory().FullName;
            var big = new byte[200000];
            var small = new byte[1000];
            // Seeded random data makes each file's content known and different, and the empty file
            // covers the zero-length case.
            new Random(1).NextBytes(big);
            new Random(2).NextBytes(small);
            File.WriteAllBytes(Path.Combine(source, "big.bin"), big);
            File.WriteAllBytes(Path.Combine(source, "small.txt"), small);
            File.WriteAllBytes(Path.Combine(source, "empty.txt"), new byte[0]);

            using var sharer = new Peer(Role.Sharer, room, "alice").Connect();
            using var viewer = new Peer(Role.Viewer, room, "bob").Connect();
            sharer.WaitFor("System: bob has joined the room.");

            // The sharer uploads, and the completion lines appear on its side.
            var upload = new FileUploadManager(sharer.Network, new List<string> { Path.Combine(source, "big.bin"), Path.Combine(source, "small.txt"), Path.Combine(source, "empty.txt") });
            double progress = 0;
            // Progress may be reported from another thread, so the lock guards the shared maximum.
            upload.OnProgress += (_, e) => { lock (upload) progress = Math.Max(progress, e.Percentage); };
            upload.StartUploading();
            sharer.WaitFor("System: Upload completed for file big.bin");
            sharer.WaitFor("System: Upload completed for file small.txt");
            sharer.WaitFor("System: Upload completed for file empty.txt");
            // The highest progress reported is exactly 100.
            Assert.Equal(100, progress);
            // The files are polled for rather than checked at once.
            Until(() => new[] { "big.bin", "small.txt", "empty.txt" }.All(name => File.Exists(Path.Combine(desktop, name))));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(desktop, "big.bin")));
            Assert.Equal(small, File.ReadAllBytes(Path.Combine(desktop, "small.txt")));
            Assert.Empty(File.ReadAllBytes(Path.Combine(desktop, "empty.txt")));

            // A file another process holds is reported and ends its upload
            var errors = new List<string>();
            // FileShare.None holds small.txt so that the upload cannot open it.
            using (File.Open(Path.Combine(source, "small.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // Errors go to the list instead of being thrown.
                var locked = new FileUploadManager(sharer.Network, new List<string> { Path.Combine(source, "small.txt") }, errors.Add);
                locked.StartUploading();
                Until(() => !locked.IsBusy, "the locked file's upload to end");
            }
            // Exactly one error is reported, and it begins with "Cannot open".
            Assert.StartsWith("Cannot open", Assert.Single(errors));

            var cancelled = new FileUploadManager(sharer.Network, new List<string> { Path.Combine(source, "big.bin") });
            // Cancelling before the start still reports the cancel and sends no file.
            cancelled.Cancel();
            cancelled.StartUploading();
            sharer.WaitFor("System: Upload cancelled for file big.bin");
            // Chat still crosses the connection after the cancel.
            sharer.Network.SendMessage(new ChatMessage("alice", "after the cancel"));
            viewer.WaitFor("alice: after the cancel");
            // Only the three earlier files are there, with no second big.bin and no numbered copy.
            Assert.Equal(new[] { "big.bin", "empty.txt", "small.txt" }, Directory.GetFiles(desktop).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void NetworkManagerReconnectsWhenTheRelayComesBack()
        {
            // A private relay, because this test stops and restarts it; the certificate and key
            // come from the environment.
            using var relay = new RelayProcess(Environment.GetEnvironmentVariable("SSL_CERT_FILE"), Environment.GetEnvironmentVariable("REMOTESUPPORT_TEST_KEY_FILE"));
            using var sharer = new Peer(Role.Sharer, room, "alice", relay.Port).Connect();
            using var viewer = new Peer(Role.Viewer, room, "bob", relay.Port).Connect();
            sharer.WaitFor("System: bob has joined the room.");

            relay.Stop();
            // The relay stays down for 1.5 s before it restarts on the same port.
            Thread.Sleep(1500);
            relay.Start();

            // Each peer shows the connected line a second time after reconnecting.
            Until(() => sharer.Count<string>(s => s == Connected) == 2 && viewer.Count<string>(s => s == Connected) == 2);
            // Which peer rejoins first varies, so either the sharer sees the viewer join again or
            // the viewer sees the sharer join.
            Until(() => sharer.Count<string>(s => s == "System: bob has joined the room.") == 2 || viewer.Count<string>(s => s == "System: alice has joined the room.") == 1);
            // Chat crosses the new connection.
            viewer.Network.SendMessage(new ChatMessage("bob", "back again"));
            sharer.WaitFor("bob: back again");
        }

        [Fact]
        public void ConnectFailsWhenTheRelayCertificateIsNotTrusted()
        {
            // A self-signed certificate for localhost, valid from yesterday to tomorrow, so only
            // the missing trust can fail the handshake.
            var folder = Directory.CreateTempSubdirectory().FullName;
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                // The certificate and key are written in PEM form for the relay to load.
                using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                File.WriteAllText(Path.Combine(folder, "cert.pem"), certificate.ExportCertificatePem());
                File.WriteAllText(Path.Combine(folder, "key.pem"), rsa.ExportPkcs8PrivateKeyPem());
            }
            // The relay serves the untrusted certificate.
            using var relay = new RelayProcess(Path.Combine(folder, "cert.pem"), Path.Combine(folder, "key.pem"));
            // The peer is built without Connect so that Connect itself can be checked.
            using var sharer = new Peer(Role.Sharer, room, "alice", relay.Port);

            // Connect throws AuthenticationException, and no connected line is ever shown.
            Assert.Throws<AuthenticationException>(() => sharer.Connect());
            Assert.Equal(0, sharer.Count<string>(s => s == Connected));
        }
    }
}
