using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AppKit;
using CoreGraphics;
using Common.Client.Interfaces;
using Common.Client.Mac;
using Common.Client.Messages;
using Common.Client.Models;
using Common.Client.Settings;

namespace RelayExample
{
    /// <summary>
    /// The app's part of a session: it shows chat and status lines, hands received messages on and keeps the viewer's picture
    /// </summary>
    class App : IProcessMessage, IDisplayChatMessage, IDisplayStatusMessage, ISessionRecorder<NSImage>
    {
        public readonly List<string> Lines = new List<string>();
        public Common.Client.NetworkManager Network;
        public MacFrameHandler FrameHandler;
        public NSImage Picture;

        public App(ConnectionInfo info)
        {
            Network = new Common.Client.NetworkManager(info, this, new FileUploadHelperMac(), new DesktopHelperMac(), this, this);
        }

        public IRecorder<NSImage> Recorder { get; set; }
        public IntPtr CurrentCursorHandle => IntPtr.Zero;
        public float MousePercentageX => 0;
        public float MousePercentageY => 0;

        public void ProcessMessage(GenericMessage message)
        {
            switch (message)
            {
                case ChatMessage chat:
                    DisplayChatMessage(chat.Username, chat.Text);
                    break;
                case ScreenFrameMessage frame:
                    FrameHandler?.TryAddFrame(frame, out _);
                    break;
            }
        }

        public void DisplayChatMessage(string username, string text, bool isBold = false)
        {
            lock (Lines) Lines.Add(username + ": " + text);
        }

        public void DisplayStatusMessage(string text, ArgbColor color = null)
        {
            lock (Lines) Lines.Add("(status) " + text);
        }

        public void SetScreenPicture(NSImage image)
        {
            Picture = image;
        }

        public bool Saw(string line)
        {
            lock (Lines) return Lines.Contains(line);
        }
    }

    class Program
    {
        private const int Width = 320, Height = 240;

        static void Until(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(15))
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// A generated screen of four coloured quarters, its bytes B, G, R, A as a macOS screen capture's
        /// </summary>
        static NSImage MakePicture()
        {
            var pixels = new byte[Width * Height * 4];
            for (int i = 0; i < Width * Height; i++)
            {
                var right = i % Width >= Width / 2;
                var bottom = i / Width >= Height / 2;
                pixels[i * 4] = (byte)(right ? 200 : 40);
                pixels[i * 4 + 1] = (byte)(bottom ? 180 : 60);
                pixels[i * 4 + 2] = (byte)(right == bottom ? 220 : 20);
                pixels[i * 4 + 3] = 255;
            }
            var image = new CGImage(Width, Height, 8, 32, Width * 4, CGColorSpace.CreateSrgb(), CGImageAlphaInfo.NoneSkipLast, new CGDataProvider(pixels), null, false, CGColorRenderingIntent.Default);
            return new NSImage(image, new CGSize(Width, Height));
        }

        /// <summary>
        /// The picture's size and the colour of its pixel at (x, y); the decoder's pictures are R, G, B, X
        /// </summary>
        static string Pixel(NSImage image, int x, int y, bool isBgra)
        {
            MacScreenEncoder.TryConvertNSImageToRGB(image, out var bytes, out var width, out var height);
            var p = (y * width + x) * 4;
            var (red, blue) = isBgra ? (bytes[p + 2], bytes[p]) : (bytes[p], bytes[p + 2]);
            return string.Format("{0}x{1}, pixel ({2},{3}) = rgb({4}, {5}, {6})", width, height, x, y, red, bytes[p + 1], blue);
        }

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: RelayExample <relay host> <relay port> <room>");
                return 1;
            }
            var url = "remotesupport://" + args[0] + ":" + args[1] + "/{0}/" + args[2];
            ConnectionInfo.TryParse(new[] { string.Format(url, "share"), "alice" }, out var sharerInfo);
            ConnectionInfo.TryParse(new[] { string.Format(url, "view"), "bob" }, out var viewerInfo);
            VideoSettings.Init(Width, Height);
            GlobalSettings.RecordingDirectory = Directory.CreateTempSubdirectory().FullName;

            var sharer = new App(sharerInfo);
            var viewer = new App(viewerInfo);
            viewer.Recorder = new MacRecorder(args[2]);
            viewer.FrameHandler = new MacFrameHandler(new MacScreenDecoder(), viewer);

            sharer.Network.Connect();
            viewer.Network.Connect();
            Until(() => sharer.Saw("System: bob has joined the room."), "the viewer to join");

            viewer.Network.SendMessage(new ChatMessage("bob", "Hello alice, may I see your screen?"));
            Until(() => sharer.Saw("bob: Hello alice, may I see your screen?"), "the viewer's chat line");
            sharer.Network.SendMessage(new ChatMessage("alice", "Sure, here it is."));
            Until(() => viewer.Saw("alice: Sure, here it is."), "the sharer's chat line");

            var picture = MakePicture();
            using (var encoder = new MacScreenshotEncoder(sharer.Network, null))
            {
                encoder.Encode(picture, 0, true);
            }
            Until(() => viewer.FrameHandler.NbFrames > 0, "the decoded picture");

            foreach (var app in new[] { sharer, viewer })
            {
                Console.WriteLine(app == sharer ? "Sharer alice saw:" : "Viewer bob saw:");
                lock (app.Lines) app.Lines.ForEach(line => Console.WriteLine("  " + line));
            }
            Console.WriteLine("Sharer encoded " + Pixel(picture, Width / 4, Height / 4, true));
            Console.WriteLine("Viewer decoded " + Pixel(viewer.Picture, Width / 4, Height / 4, false) + " (" + viewer.FrameHandler.NbFrames + " frame)");
            Console.WriteLine("Sharer sent {0} bytes, read {1} bytes", sharer.Network.NbBytesUploaded, sharer.Network.NbBytesDownloaded);
            Console.WriteLine("Viewer sent {0} bytes, read {1} bytes", viewer.Network.NbBytesUploaded, viewer.Network.NbBytesDownloaded);

            viewer.Network.Disconnect();
            sharer.Network.Disconnect();
            viewer.Recorder.Dispose();
            Directory.Delete(GlobalSettings.RecordingDirectory, true);
            return 0;
        }
    }
}
