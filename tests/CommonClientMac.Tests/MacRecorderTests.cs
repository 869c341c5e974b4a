/*
 * Records frames through a MacFrames handler whose session owns a MacRecorder, then reads the
 * resulting WebM file back to check block times, key frames and decoded pictures. Blocks walks the
 * file's EBML elements to pull out each SimpleBlock, and MacScreenDecoder turns its VP8 data back
 * into a picture. NextIndex reads the recorder's private counter by reflection, so the test can
 * wait for the recording thread before it changes state or shows the next frame. The recordings go
 * under GlobalSettings.RecordingDirectory, and each test that writes one deletes its session
 * folder at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Common.Client;
using Common.Client.Mac;
using Common.Client.Settings;
using Xunit;

namespace CommonClientMac.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, never in parallel.
    /// </summary>
    [Collection("Mac frames")]
    public class MacRecorderTests
    {
        /// <summary>
        /// The SimpleBlocks of a WebM file: time (ms), key flag and VP8 frame.
        /// </summary>
        private static List<(long Time, bool IsKeyFrame, byte[] Frame)> Blocks(byte[] webm)
        {
            var blocks = new List<(long, bool, byte[])>();
            // Set from each cluster's timecode and added to the relative times of the blocks that
            // follow it.
            long clusterTime = 0;
            // Reads an EBML variable-length integer, where the first set bit of the first byte
            // gives the byte count; for 0x42 0x86, n is 2, the marker is masked off to leave 0x02,
            // and the value is 0x0286. IDs keep their marker bits so they compare with written
            // forms such as 0xA3.
            long Vint(ref int p, bool keepMarker)
            {
                int n = 1;
                while ((webm[p] & (0x80 >> (n - 1))) == 0)
                {
                    n++;
                }
                // 0xFF >> n clears the length marker and the bits above it; for n = 1 the mask is
                // 0x7F.
                long value = keepMarker ? webm[p] : webm[p] & (0xFF >> n);
                for (int i = 1; i < n; i++)
                {
                    value = value << 8 | webm[p + i];
                }
                p += n;
                return value;
            }
            // Reads an ID and a size for each element up to end: it descends into Segment
            // (0x18538067) and Cluster (0x1F43B675), reads the cluster Timecode (0xE7) and each
            // SimpleBlock (0xA3), and jumps over every other element, the EBML header included.
            void Walk(int p, long end)
            {
                while (p < end)
                {
                    long id = Vint(ref p, true), size = Vint(ref p, false);
                    if (id == 0x18538067 || id == 0x1F43B675)
                    {
                        Walk(p, p + size);
                    }
                    else if (id == 0xE7)
                    {
                        // The timecode is an unsigned big-endian number that is size bytes long.
                        clusterTime = webm.Skip(p).Take((int)size).Aggregate(0L, (v, b) => v << 8 | b);
                    }
                    else if (id == 0xA3)
                    {
                        // A SimpleBlock holds a one-byte track number, a signed 16-bit time
                        // relative to the cluster, a flags byte whose 0x80 bit marks a key frame,
                        // and then the frame data; at cluster time 1000, a relative 0xFFF6 (−10)
                        // gives 990.
                        blocks.Add((clusterTime + (short)(webm[p + 1] << 8 | webm[p + 2]), (webm[p + 3] & 0x80) != 0, webm.Skip(p + 4).Take((int)size - 4).ToArray()));
                    }
                    // Containers have already been walked, so this moves past the whole of them.
                    p += (int)size;
                }
            }
            Walk(0, webm.Length);
            return blocks;
        }

        /// <summary>
        /// The recording thread's next index, which moves once a picture is processed
        /// </summary>
        private static long NextIndex(MacRecorder recorder)
        {
            // This read depends on the private field's name, so renaming currentIndex breaks it.
            return (long)typeof(MacRecorder).GetField("currentIndex", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(recorder);
        }

        [Fact]
        public void RecordsStartPauseResumeAndStopIntoAWebMFile()
        {
            // 40 ms apart; the frames after the pause are sent 10 s later
            var start = DateTime.UtcNow;
            // Frame i is stamped at 40·i ms, so frames 6 to 8 fall at 10 240, 10 280 and 10 320
            // ms.
            var frames = MacFrames.Frames(9, i => start.AddMilliseconds(40 * i + (i >= 6 ? 10000 : 0)));
            var id = "recorded-" + Guid.NewGuid().ToString("N");
            var handler = MacFrames.Handler(out var session, id);
            var recorder = (MacRecorder)session.Recorder;
            // Shows a frame and, if it goes to the recorder, waits until the recorder has processed it
            void Show(int index, int recordedSoFar = 0)
            {
                handler.TryAddFrame(frames[index], out _);
                // Waits until the handler has counted the frame.
                MacFrames.Until(() => handler.NbFrames == index + 1);
                if (recordedSoFar > 0)
                {
                    MacFrames.Until(() => NextIndex(recorder) == recordedSoFar);
                }
            }
            try
            {
                // The state moves on to Recording once a frame comes in.
                Assert.True(recorder.SetState(VideoRecordingState.GoingToRecord));
                for (int i = 0; i < 4; i++)
                {
                    // Frame i is the (i + 1)th picture recorded.
                    Show(i, i + 1);
                }
                Assert.Equal(VideoRecordingState.Recording, recorder.RecordingState);
                Assert.True(recorder.SetState(VideoRecordingState.Paused));
                Show(4);
                Show(5);
                // The two paused frames are shown but not taken, so the count stays at the four
                // recorded ones.
                Assert.Equal(4, session.PointerReads);
                // Resuming goes through GoingToRecord again, like the first start.
                Assert.True(recorder.SetState(VideoRecordingState.GoingToRecord));
                for (int i = 6; i < 9; i++)
                {
                    // Counting resumes from 4, so frame 6 moves the index to 5.
                    Show(i, i - 1);
                }
                Assert.Empty(recorder.ImagesToRecord);
                // Stopping answers true here because frames were recorded.
                Assert.True(recorder.SetState(VideoRecordingState.NotRecording));
            }
            finally
            {
                MacFrames.Stop(handler);
            }

            var path = recorder.FinalDestinationFilePath;
            // The file sits in a folder named after the session id, under Recorded sessions.
            Assert.Equal(Path.Combine(GlobalSettings.RecordingDirectory, "Recorded sessions", id), Path.GetDirectoryName(path));
            var webm = File.ReadAllBytes(path);
            // The EBML magic number that opens a WebM file.
            Assert.Equal(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, webm.Take(4));
            // The first frame opens the file; the pause leaves no gap in the times
            var blocks = Blocks(webm);
            // Of the seven recorded frames, frames 1 to 3 give 0, 40 and 80, frame 6 repeats 80
            // because its 10 s are cut out, and frames 7 and 8 give 120 and 160.
            Assert.Equal(new long[] { 0, 40, 80, 80, 120, 160 }, blocks.Select(b => b.Time));
            // VP8 decoding can only start from a key frame.
            Assert.True(blocks[0].IsKeyFrame);
            var decoder = new MacScreenDecoder();
            foreach (var block in blocks)
            {
                Assert.True(decoder.Decode(block.Frame, block.Frame.Length));
                var picture = decoder.DecodeNext();
                Assert.Equal((64, 48), ((int)picture.CGImage.Width, (int)picture.CGImage.Height));
                // Every decoded 64 by 48 picture is red near the top-left corner and blue near the
                // bottom-right.
                MacFrames.AssertCaptureColours(picture, (4, 4, 255, 0, 0), (60, 44, 0, 0, 255));
            }
            decoder.Dispose();
            // Deletes the session folder together with the file.
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void RecordsEachDecodedPictureThoughTheNextIsAlreadyShown()
        {
            // Red, green, blue then red again (BGRA); the first picture only opens the file
            var colours = new[] { new byte[] { 0, 0, 255, 255 }, new byte[] { 0, 255, 0, 255 }, new byte[] { 255, 0, 0, 255 }, new byte[] { 0, 0, 255, 255 } };
            // Each of the four frames is one solid colour.
            var frames = MacFrames.Frames(4, null, i => MacFrames.Picture(64, 48, (x, y) => colours[i]));
            var handler = MacFrames.Handler(out var session, "recorded-" + Guid.NewGuid().ToString("N"));
            var recorder = (MacRecorder)session.Recorder;
            // Each picture is shown only once the recorder has taken the one before
            session.PictureHandedIn = count => MacFrames.Until(() => NextIndex(recorder) == count - 1);
            try
            {
                Assert.True(recorder.SetState(VideoRecordingState.GoingToRecord));
                // All four frames are handed in at once, and the PictureHandedIn hook paces them.
                frames.ForEach(frame => handler.TryAddFrame(frame, out _));
                MacFrames.Until(() => NextIndex(recorder) == 4);
                Assert.True(recorder.SetState(VideoRecordingState.NotRecording));
            }
            finally
            {
                MacFrames.Stop(handler);
            }

            var decoder = new MacScreenDecoder();
            var blocks = Blocks(File.ReadAllBytes(recorder.FinalDestinationFilePath));
            // Three blocks, one each for pictures two to four.
            Assert.Equal(3, blocks.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.True(decoder.Decode(blocks[i].Frame, blocks[i].Frame.Length));
                // Block i holds picture i + 1.
                var colour = colours[i + 1];
                // The colours are stored as blue, green, red, so they are reversed to give red,
                // green, blue.
                MacFrames.AssertCaptureColours(decoder.DecodeNext(), (8, 8, colour[2], colour[1], colour[0]));
            }
            decoder.Dispose();
            Directory.Delete(Path.GetDirectoryName(recorder.FinalDestinationFilePath), true);
        }

        [Fact]
        public void StopWithNoFrameAnswersFalse()
        {
            // Set before the recorder is built; no frame comes in afterwards.
            GlobalSettings.RecordingDirectory = MacFrames.RecordingDirectory;
            using (var recorder = new MacRecorder("no-frame"))
            {
                Assert.True(recorder.SetState(VideoRecordingState.GoingToRecord));
                // Stopping without any frame answers false and leaves CanRecord false.
                Assert.False(recorder.SetState(VideoRecordingState.NotRecording));
                Assert.False(recorder.CanRecord);
            }
        }
    }
}
