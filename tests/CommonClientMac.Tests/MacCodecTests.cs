/*
 * MacFrames builds test pictures and VP8 frames with MacScreenEncoder. It also builds a
 * MacFrameHandler tied to a ViewerSession, and offers teardown, window-activity notifications and
 * polling. The tests check the encoder's output size, key frames and timestamps and the decoded
 * colours. They also check that the handler's decode thread hands each picture to the session,
 * that TryAddFrame refuses stale or gapped frames with the right key-frame request, and that no
 * picture is handed in while the window is inactive. Both test classes are in the "Mac frames"
 * collection, so xUnit runs them one at a time; they share the global recording directory and
 * window-activity notifications.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using AppKit;
using Common.Client.Interfaces;
using Common.Client.Mac;
using Common.Client.Mac.Helpers;
using Common.Client.Mac.Models;
using Common.Client.Messages;
using Common.Client.Settings;
using CoreGraphics;
using Foundation;
using Xunit;

namespace CommonClientMac.Tests
{
    /// <summary>
    /// Pictures, VP8 frames and the app's side of a viewer session, shared by the Mac tests.
    /// </summary>
    internal static class MacFrames
    {
        /// <summary>
        /// The process id in the folder name keeps separate test runs from sharing recordings.
        /// </summary>
        public static readonly string RecordingDirectory = Path.Combine(Path.GetTempPath(), "mac-recordings-" + Environment.ProcessId);

        /// <summary>
        /// A picture from its pixels (4 bytes each, rows from the top).
        /// </summary>
        public static NSImage Picture(int width, int height, Func<int, int, byte[]> pixel, CGImageAlphaInfo alpha = CGImageAlphaInfo.NoneSkipLast)
        {
            // The callback must return 4 bytes per pixel, stored at (y * width + x) * 4; for
            // example, x 3 and y 2 in a 64-wide picture start at byte 524.
            var bytes = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    pixel(x, y).CopyTo(bytes, (y * width + x) * 4);
                }
            }
            // 8 bits per component and 32 per pixel, with rows width * 4 bytes apart; the alpha
            // setting says how the fourth byte is read, and the default skips it.
            var cgImage = new CGImage(width, height, 8, 32, width * 4, CGColorSpace.CreateSrgb(), alpha, new CGDataProvider(bytes), null, false, CGColorRenderingIntent.Default);
            return new NSImage(cgImage, new CGSize(width, height));
        }

        /// <summary>
        /// A screen capture (BGRA): red top half, green bottom left, blue bottom right.
        /// </summary>
        public static NSImage Capture(int width, int height)
        {
            // Rows above half the height form the top half, and below it columns left of half the
            // width form the bottom left; at 64 by 48 the top half is rows 0 to 23.
            return Picture(width, height, (x, y) => y < height / 2 ? new byte[] { 0, 0, 255, 255 } : x < width / 2 ? new byte[] { 0, 255, 0, 255 } : new byte[] { 255, 0, 0, 255 });
        }

        public static byte[] Pixel(NSImage image, int x, int y)
        {
            var data = image.CGImage.DataProvider.CopyData();
            var bytes = new byte[4];
            // Uses the image's own BytesPerRow, because a decoded picture's rows may be wider than
            // width * 4.
            Marshal.Copy(data.Bytes + y * (int)image.CGImage.BytesPerRow + x * 4, bytes, 0, 4);
            return bytes;
        }

        /// <summary>
        /// The decoded picture (RGBA) shows the colours of Capture at (x, y).
        /// </summary>
        public static void AssertCaptureColours(NSImage image, params (int X, int Y, int R, int G, int B)[] points)
        {
            foreach (var p in points)
            {
                var pixel = Pixel(image, p.X, p.Y);
                // Each channel may be off by up to 39, because encoding is lossy.
                Assert.True(Math.Abs(pixel[0] - p.R) < 40 && Math.Abs(pixel[1] - p.G) < 40 && Math.Abs(pixel[2] - p.B) < 40,
                        $"({p.X}, {p.Y}) is {pixel[0]},{pixel[1]},{pixel[2]}, expected {p.R},{p.G},{p.B}");
            }
        }

        /// <summary>
        /// Frames as a sharer's encoder sends them: 64 by 48 (Capture, or the given picture of each), ids from 1, the first a key frame.
        /// </summary>
        public static List<ScreenFrameMessage> Frames(int count, Func<int, DateTime> sentTime = null, Func<int, NSImage> picture = null)
        {
            var frames = new List<ScreenFrameMessage>();
            long keyFrameId = 0;
            // The callback numbers frames from 1 in the order they come out and raises keyFrameId
            // at each key frame, so the first key frame gets 1 and the frames after it share that
            // id.
            var encoder = new MacScreenEncoder(64, 48, 400000, 24, (data, length, isKeyFrame, timestamp) =>
            {
                keyFrameId += isKeyFrame ? 1 : 0;
                frames.Add(new ScreenFrameMessage(length, frames.Count + 1, isKeyFrame, keyFrameId, sentTime?.Invoke(frames.Count) ?? DateTime.UtcNow, data));
            });
            var capture = Capture(64, 48);
            for (int i = 0; i < count; i++)
            {
                // The frame index serves as timestamp, and no key frame is forced.
                encoder.Encode(picture?.Invoke(i) ?? capture, i, false);
            }
            // The encoder is disposed before the list filled by its callback is returned.
            encoder.Dispose();
            return frames;
        }

        /// <summary>
        /// Points recordings at the shared folder and loads cursors before creating the recorder.
        /// </summary>
        public static MacFrameHandler Handler(out ViewerSession session, string id = "viewer")
        {
            GlobalSettings.RecordingDirectory = RecordingDirectory;
            // The app loads the cursors before a session; a recording draws the pointer with them
            CursorHelper.Load();
            session = new ViewerSession(new MacRecorder(id));
            return new MacFrameHandler(new MacScreenDecoder(), session);
        }

        /// <summary>
        /// Stops display and cancels the display work, waits for the decoder thread, then disposes
        /// the decoder and the recorder in that order.
        /// </summary>
        public static void Stop(MacFrameHandler handler)
        {
            handler.DoDisplayFrames = false;
            handler.framesToDisplayCancellationTokenSource.Cancel();
            handler.WaitForDecoderToFinish();
            handler.ScreenDecoder.Dispose();
            handler.SessionRecorder.Recorder.Dispose();
        }

        public static void WindowActive(bool active)
        {
            NSNotificationCenter.DefaultCenter.PostNotificationName(Notification.WindowActivityChange, NSNumber.FromBoolean(active));
        }

        /// <summary>
        /// Polls every 10 ms and fails with "timed out" after 15 s by default.
        /// </summary>
        public static void Until(Func<bool> condition, int timeoutMs = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// The app's side of a viewer session: it keeps the pictures and gives the pointer at the centre.
    /// </summary>
    internal class ViewerSession : ISessionRecorder<NSImage>
    {
        /// <summary>
        /// Counted with Interlocked, because the pointer is read on the decode thread while tests
        /// read the count on theirs.
        /// </summary>
        private int pointerReads;

        public ViewerSession(IRecorder<NSImage> recorder)
        {
            Recorder = recorder;
        }

        public BlockingCollection<NSImage> Pictures { get; } = new BlockingCollection<NSImage>();

        /// <summary>
        /// How many pictures were handed to the recorder (each reads the pointer once).
        /// </summary>
        public int PointerReads => Volatile.Read(ref pointerReads);

        public IRecorder<NSImage> Recorder { get; }

        /// <summary>
        /// Called on the decode thread with the number of pictures handed in so far.
        /// </summary>
        public Action<int> PictureHandedIn;

        public void SetScreenPicture(NSImage image)
        {
            Pictures.Add(image);
            // Passes the count after adding, so the first picture reports 1.
            PictureHandedIn?.Invoke(Pictures.Count);
        }

        public IntPtr CurrentCursorHandle => IntPtr.Zero;

        public float MousePercentageX => 0.5f;

        public float MousePercentageY
        {
            get
            {
                // Only the Y position counts a read, so a picture that reads both coordinates adds
                // one.
                Interlocked.Increment(ref pointerReads);
                return 0.5f;
            }
        }
    }

    [Collection("Mac frames")]
    public class MacCodecTests
    {
        [Fact]
        public void EncodesAtTheEncodersSizeAndDecodesCloseColours()
        {
            var packets = new List<(byte[] Data, bool IsKeyFrame, long Timestamp)>();
            // Encodes at 32 by 24 while the capture is 64 by 48, and records each packet's data,
            // key flag and timestamp.
            var encoder = new MacScreenEncoder(32, 24, 400000, 24, (data, length, isKeyFrame, timestamp) => packets.Add((data, isKeyFrame, timestamp)));
            var capture = MacFrames.Capture(64, 48);
            // Encode returns 0 when a frame is accepted, and -1 for a null picture, which produces
            // no packet.
            Assert.Equal(0, encoder.Encode(capture, 7, false));
            Assert.Equal(0, encoder.Encode(capture, 8, false));
            Assert.Equal(0, encoder.Encode(capture, 9, true));
            Assert.Equal(-1, encoder.Encode((NSImage)null, 10, false));
            encoder.Dispose();
            // The first frame is a key frame by itself and the third because it was forced; the
            // timestamps pass through unchanged.
            Assert.Equal(new[] { true, false, true }, packets.Select(p => p.IsKeyFrame));
            Assert.Equal(new long[] { 7, 8, 9 }, packets.Select(p => p.Timestamp));

            var decoder = new MacScreenDecoder();
            // One packet yields one picture, and a second DecodeNext then has nothing left.
            Assert.True(decoder.Decode(packets[0].Data, packets[0].Data.Length));
            var image = decoder.DecodeNext();
            Assert.Null(decoder.DecodeNext());
            decoder.Dispose();
            Assert.Equal((32, 24), ((int)image.CGImage.Width, (int)image.CGImage.Height));
            // At 32 by 24, rows 5 lie in the top half, and row 18 lies below it on the left (x 8)
            // and the right (x 24).
            MacFrames.AssertCaptureColours(image, (8, 5, 255, 0, 0), (24, 5, 255, 0, 0), (8, 18, 0, 255, 0), (24, 18, 0, 0, 255));
        }
    }

    [Collection("Mac frames")]
    public class MacFrameHandlerTests
    {
        [Fact]
        public void DecodeThreadHandsEachPictureToTheSessionAndCountsIt()
        {
            var frames = MacFrames.Frames(3);
            var handler = MacFrames.Handler(out var session);
            try
            {
                foreach (var frame in frames)
                {
                    // Three frames in order, the first a key frame, are all accepted without
                    // asking for a key frame.
                    Assert.True(handler.TryAddFrame(frame, out var forceNextKeyFrame));
                    Assert.False(forceNextKeyFrame);
                }
                MacFrames.Until(() => handler.NbFrames == 3);
                Assert.Equal(3, session.Pictures.Count);
                // The handler's current image is the same object as the last picture given to the
                // session.
                Assert.Same(session.Pictures.Last(), handler.CurrentOriginalImage);
                Assert.Equal((64, 48), ((int)handler.CurrentOriginalImage.CGImage.Width, (int)handler.CurrentOriginalImage.CGImage.Height));
                // At 64 by 48, (32, 10) lies in the top half and (10, 40) in the bottom left.
                MacFrames.AssertCaptureColours(handler.CurrentOriginalImage, (32, 10, 255, 0, 0), (10, 40, 0, 255, 0));
            }
            finally
            {
                MacFrames.Stop(handler);
            }
        }

        [Fact]
        public void TryAddFrameRefusesOldOrOutOfOrderFrames()
        {
            ScreenFrameMessage Frame(long frameId, bool isKeyFrame, long keyFrameId) => new ScreenFrameMessage(1, frameId, isKeyFrame, keyFrameId, DateTime.UtcNow, new byte[1]);
            var handler = MacFrames.Handler(out _);
            try
            {
                // Frame 10, a key frame with key frame id 5, sets the starting point for the cases
                // below.
                Assert.True(handler.TryAddFrame(Frame(10, true, 5), out var forceNextKeyFrame));
                var refused = new[]
                {
                    (Frame(9, false, 5), false),  // older than the last frame
                    (Frame(11, true, 4), false),  // key frame older than the last key frame
                    (Frame(11, false, 6), true),  // inter frame of a key frame not received
                    (Frame(12, false, 5), true)   // a frame is missing
                };
                foreach (var (frame, forced) in refused)
                {
                    // Each case is refused; stale frames are dropped without a request, while a
                    // gap or a missing key frame asks for a new key frame.
                    Assert.False(handler.TryAddFrame(frame, out forceNextKeyFrame));
                    Assert.Equal(forced, forceNextKeyFrame);
                }
                // Frame 11 of key frame 5 follows directly and is accepted, and key frame 20 of
                // key frame 6 is accepted despite the gap in frame ids.
                Assert.True(handler.TryAddFrame(Frame(11, false, 5), out forceNextKeyFrame));
                Assert.True(handler.TryAddFrame(Frame(20, true, 6), out forceNextKeyFrame));
                Assert.False(forceNextKeyFrame);
                Assert.Equal(20, handler.LastFrameAdded.FrameId);
            }
            finally
            {
                MacFrames.Stop(handler);
            }
        }

        [Fact]
        public void NoPictureWhileTheWindowIsInactive()
        {
            var frames = MacFrames.Frames(2);
            var handler = MacFrames.Handler(out var session);
            try
            {
                // While the window is inactive, a frame is still decoded and counted, but no
                // picture reaches the session.
                MacFrames.WindowActive(false);
                handler.TryAddFrame(frames[0], out _);
                MacFrames.Until(() => handler.NbFrames == 1);
                Assert.Empty(session.Pictures);

                MacFrames.WindowActive(true);
                handler.TryAddFrame(frames[1], out _);
                MacFrames.Until(() => handler.NbFrames == 2);
                Assert.Single(session.Pictures);
            }
            finally
            {
                // The notification affects the whole process, so the window is set back to active
                // before later tests run.
                MacFrames.WindowActive(true);
                MacFrames.Stop(handler);
            }
        }
    }
}
