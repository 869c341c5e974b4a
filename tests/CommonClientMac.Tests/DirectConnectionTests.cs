/*
 * Tests DirectConnection with two ends in one process. Each Side wraps a link and records the
 * messages and status events its delegates receive. Connect gives each side the other's peer info
 * and polls until both report Connected. The tests cover frames sent whole or fragmented in both
 * directions, refusal reasons for bad peer info, reconnecting then aborting when the peer goes,
 * dropping packets from a wrong address or with a bad key, and the Mac screenshot encoder sending
 * frames over the link instead of the relay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using AppKit;
using Common.Client;
using Common.Client.Interfaces;
using Common.Client.Mac;
using Common.Client.Messages;
using Common.Client.Models;
using Common.Client.Settings;
using Xunit;
using Reason = Common.Client.DirectConnectionStatusChangeReason;

namespace CommonClientMac.Tests
{
    /// <summary>
    /// Two direct links in one process, each given the other's peer info as the app does after the relay swap.
    /// Run by test.sh inside a network namespace of its own (the link takes the first non-loopback interface),
    /// with the API stand-in there telling the public address.
    /// </summary>
    [Trait("Category", "Direct")]
    public class DirectConnectionTests
    {
        /// <summary>
        /// One end of the link, keeping what its delegates were handed
        /// </summary>
        private sealed class Side : IDisposable
        {
            /// <summary>
            /// The id this side is known by; it goes into the peer info given to the other side and
            /// comes back in that side's Connected event.
            /// </summary>
            public readonly Guid Id = Guid.NewGuid();
            public readonly List<GenericMessage> Messages = new List<GenericMessage>();
            public readonly List<DirectConnectionEvent> Events = new List<DirectConnectionEvent>();
            public readonly DirectConnection Link;

            public Side(Action<GenericMessage> onMessage = null)
            {
                // The first delegate is ignored; the message and event delegates can run on the
                // link's own threads, so both lists are locked on every add.
                Link = new DirectConnection(_ => { },
                    m => { lock (Messages) Messages.Add(m); onMessage?.Invoke(m); },
                    e => { lock (Events) Events.Add(e); });
            }

            // What this side tells its peer, with the id the peer knows it by
            public PeerInfoMessage Info
            {
                get
                {
                    var info = Link.MyPeerInfo;
                    // The id is set on each read, so every peer info handed out carries this
                    // side's Id.
                    info.ClientId = Id;
                    return info;
                }
            }

            public List<T> Seen<T>(List<T> list)
            {
                // Copies the list under the same lock the delegates take, so callers can enumerate
                // while more items arrive.
                lock (list) return list.ToList();
            }

            public List<ScreenFrameMessage> Frames => Seen(Messages).OfType<ScreenFrameMessage>().ToList();

            /// <summary>
            /// True once any recorded event has this status and reason, with the reason defaulting
            /// to None.
            /// </summary>
            public bool Has(DirectConnectionStatus status, Reason reason = Reason.None) =>
                Seen(Events).Any(e => e.Status == status && e.Reason == reason);

            public void Dispose() => Link.Disconnect();
        }

        /// <summary>
        /// Polls every 50 ms and fails with "timed out" once the given number of seconds has
        /// passed.
        /// </summary>
        private static void Until(Func<bool> condition, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(50);
            }
        }

        private static void Connect(Side a, Side b)
        {
            // Each side needs the other's info before the link can come up, and both must report
            // Connected before the test goes on.
            a.Link.TryConnecting(b.Info);
            b.Link.TryConnecting(a.Info);
            Until(() => a.Has(DirectConnectionStatus.Connected) && b.Has(DirectConnectionStatus.Connected));
        }

        /// <summary>
        /// A key frame whose id is also its key frame id, with data byte i as (i * 7 + id)
        /// truncated to a byte, for example 9 for id 2 and i = 1; the same arguments always give
        /// the same data, so a fresh call can serve as the expected value.
        /// </summary>
        private static ScreenFrameMessage Frame(long id, int length) =>
            new ScreenFrameMessage(length, id, true, id, DateTime.UtcNow,
                Enumerable.Range(0, length).Select(i => (byte)(i * 7 + id)).ToArray());

        [Fact]
        public void TwoPeers_Connect_AndFramesArriveWholeSmallOrFragmented()
        {
            using var a = new Side();
            using var b = new Side();
            Connect(a, b);
            // The only event seen on a is its Connected event, and it carries b's id.
            Assert.Equal(b.Id, a.Seen(a.Events).Single().PeerInfo.ClientId);

            var small = Frame(1, 500);
            var large = Frame(2, 10000);
            // 500 bytes is sent as one packet and 10000 bytes in fragments, while a frame also
            // goes the other way at the same time.
            a.Link.SendToPeer(small);
            a.Link.SendToPeer(large);
            b.Link.SendToPeer(Frame(3, 3000));

            Until(() => b.Frames.Count == 2 && a.Frames.Count == 1);
            foreach (var sent in new[] { small, large })
            {
                var received = b.Frames.Single(f => f.FrameId == sent.FrameId);
                Assert.Equal(sent.Data, received.Data);
                // The sent time has to survive the transfer as well as the data.
                Assert.Equal(sent.SentTime, received.SentTime);
            }
            Assert.Equal(Frame(3, 3000).Data, a.Frames.Single().Data);
        }

        [Fact]
        public void TryConnecting_RefusesEachBadPeerWithItsReason()
        {
            using var a = new Side();
            using var b = new Side();
            // Builds b's peer info with one field changed.
            PeerInfoMessage Peer(Action<PeerInfoMessage> change)
            {
                var info = b.Info;
                change(info);
                return info;
            }

            // The calls expect, in order: port 0 refused as InvalidPort, an empty id as
            // InvalidClientId, an address outside the local network as NotInTheSameSubnet, the
            // first valid info accepted with no event, and the same peer again as AlreadyAdded.
            a.Link.TryConnecting(Peer(p => p.PrivatePort = 0));
            a.Link.TryConnecting(Peer(p => p.ClientId = Guid.Empty));
            a.Link.TryConnecting(Peer(p => p.PrivateIpAddress = IPAddress.Parse("192.168.77.1")));
            a.Link.TryConnecting(Peer(p => { }));
            a.Link.TryConnecting(Peer(p => { }));

            var events = a.Seen(a.Events);
            // Four events from five calls, all Aborted, so accepting the valid peer adds no event
            // while the list is read.
            Assert.All(events, e => Assert.Equal(DirectConnectionStatus.Aborted, e.Status));
            Assert.Equal(new[] { Reason.InvalidPort, Reason.InvalidClientId, Reason.NotInTheSameSubnet, Reason.AlreadyAdded },
                events.Select(e => e.Reason));
        }

        [Fact]
        public void PeerGone_ReportsReconnectingThenAbortedAfterTheAttempts()
        {
            using var a = new Side();
            // Not in a using block, because b is disconnected by hand during the test.
            var b = new Side();
            Connect(a, b);
            b.Link.Disconnect();

            // The timeouts are longer than the default because reconnect attempts take time.
            Until(() => a.Has(DirectConnectionStatus.Reconnecting, Reason.Timeout), 15);
            Until(() => a.Has(DirectConnectionStatus.Aborted, Reason.MaxRetryAttemptReached), 30);
            // Reconnecting is reported once for each attempt after the first, one fewer than
            // MaxConnectionAttempt.
            Assert.Equal(Peer.MaxConnectionAttempt - 1, a.Seen(a.Events).Count(e => e.Status == DirectConnectionStatus.Reconnecting));
        }

        [Fact]
        public void PacketsFromAStrangerOrNotDecryptingWithThePeersKey_AreDropped()
        {
            using var a = new Side();
            var mine = a.Link.MyPeerInfo.PrivateIpAddress;
            // Another IPv4, non-loopback address on this machine, so that a second sender can
            // differ from the peer only in its address.
            var other = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address).First(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip) && !ip.Equals(mine));
            using var peer = new UdpClient(new IPEndPoint(mine, 0));
            var port = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
            // A stranger on another address, with the peer's port
            using var stranger = new UdpClient(new IPEndPoint(other, port));
            // The peer is given a's own encryption key and a private address and port matching the
            // peer socket; the public address is IPAddress.None.
            a.Link.TryConnecting(new PeerInfoMessage(IPAddress.None, port, mine, port, a.Link.MyPeerInfo.EncryptionKey, Guid.NewGuid()));

            var to = new IPEndPoint(mine, a.Link.MyPeerInfo.PrivatePort);
            void Send(UdpClient from, GenericMessage message) => from.Send(message.GetRawMessage(), to);
            // Frame 1 is encrypted the same way as frame 3, so only its source address gets it
            // dropped.
            Send(stranger, new EncryptedMessage(Frame(1, 100)));
            // The encrypted bytes of frame 2 are reversed, so they come from the right address but
            // cannot be decrypted.
            Send(peer, new EncryptedMessage(131, new EncryptedMessage(Frame(2, 100)).EncryptedData.Reverse().ToArray()));
            // The pause lets the two bad packets be handled before the valid one is sent.
            Thread.Sleep(500);
            Send(peer, new EncryptedMessage(Frame(3, 100)));

            Until(() => a.Frames.Count == 1);
            // The second pause gives any wrongly accepted packet time to show up before the single
            // frame is checked to be frame 3.
            Thread.Sleep(500);
            Assert.Equal(3, a.Frames.Single().FrameId);
        }

        /// <summary>
        /// The picture the viewer's window would show
        /// </summary>
        private sealed class Screen : ISessionRecorder<NSImage>
        {
            public IRecorder<NSImage> Recorder { get; set; }
            public NSImage Picture;
            public void SetScreenPicture(NSImage image) => Picture = image;
            public IntPtr CurrentCursorHandle => IntPtr.Zero;
            public float MousePercentageX => 0;
            public float MousePercentageY => 0;
        }

        [Fact]
        public void MacScreenshotEncoder_SwitchedToDirect_SendsFramesThePeerDecodes()
        {
            // Recordings go to a temporary folder that is deleted at the end, whatever the
            // outcome.
            var folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                GlobalSettings.RecordingDirectory = folder;
                // The decoded picture is later expected at this target size.
                VideoSettings.Init(320, 240);
                var screen = new Screen { Recorder = new MacRecorder("direct") };
                var handler = new MacFrameHandler(new MacScreenDecoder(), screen);
                // The viewer passes every message straight to the frame handler as a screen frame.
                using var viewer = new Side(m => handler.TryAddFrame((ScreenFrameMessage)m, out _));
                using var sharer = new Side();
                Connect(sharer, viewer);

                // With SwitchToDirectConnection set, the encoder is expected to send over
                // sharer.Link rather than through the relay.
                var relay = new NetworkManager(new ConnectionInfo(), null, new FileUploadHelperMac(), new DesktopHelperMac(), null, null)
                {
                    SwitchToDirectConnection = true
                };
                // A 640 by 480 picture, 4 bytes per pixel, every byte 128.
                var grey = Enumerable.Repeat((byte)128, 640 * 480 * 4).ToArray();
                using (var encoder = new MacScreenshotEncoder(relay, sharer.Link))
                {
                    for (var i = 0; i < 3; i++)
                    {
                        // Timestamps step by 40, and only the first frame is forced to be a key
                        // frame.
                        encoder.Encode(grey, 640, 480, i * 40, i == 0);
                        Thread.Sleep(100);
                    }
                    Until(() => handler.NbFrames == 3);
                }

                // No bytes went through the relay, so all frames took the direct link.
                Assert.Equal(0, relay.NbBytesUploaded);
                Assert.True(MacScreenEncoder.TryConvertNSImageToRGB(screen.Picture, out var rgb, out var width, out var height));
                Assert.Equal((VideoSettings.TargetWidth, VideoSettings.TargetHeight), (width, height));
                // Lossy coding may shift the grey, so the middle byte only has to stay within 10
                // of 128.
                Assert.InRange(rgb[rgb.Length / 2], 118, 138);
                // Stops the handler's display work and closes the recorder before the folder is
                // deleted.
                handler.DoDisplayFrames = false;
                handler.framesToDisplayCancellationTokenSource.Cancel();
                screen.Recorder.Dispose();
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
