/*
 * Sets up MacScreenEncoder in one of two ways. For live streaming, each encoded packet becomes a
 * ScreenFrameMessage with frame ids and a send time, sent to the peer directly or through the
 * network manager. For recording, each packet is appended to a WebM writer. Encode calls are
 * forwarded unchanged, and Dispose releases the inner encoder once.
 */
using Common.Client.Interfaces;
using Common.Client.Models;
using Common.Client.Messages;
using System;
using System.Threading;
using AppKit;

namespace Common.Client.Mac 
{
    public class MacScreenshotEncoder : IScreenshotEncoder<NSImage>
    {
        private bool isDisposed = false;

        private readonly DirectConnection directConnection;

        private readonly NetworkManager networkManager;

        private readonly MacScreenEncoder encoder;

        /// <summary>
        /// Static, so ids keep rising across every instance; MacFrameHandler's ordering checks rely
        /// on these ids.
        /// </summary>
        private static long currentFrameId;

        private static long currentKeyFrameId;

        public MacScreenshotEncoder(
                NetworkManager networkManager,
                DirectConnection directConnection,
                double timeOffsetInMs = 0)
        {
            this.networkManager = networkManager;
            this.directConnection = directConnection;

            // The target size comes from settings, and the encoder gets half the configured
            // bitrate.
            encoder = new MacScreenEncoder(
                    Settings.VideoSettings.TargetWidth,
                    Settings.VideoSettings.TargetHeight,
                    Settings.VideoSettings.Bitrate / 2,
                    Settings.VideoSettings.Framerate,
                    (data, length, isKeyFrame, timestamp) =>
                    {
                        var frame = new Frame { Data = data, Length = length };

                        // Every packet gets a new frame id; only key frames raise the key frame
                        // id. For example, key, inter, inter gives (1,1), (2,1), (3,1), and the
                        // next key frame gives (4,2).
                        long frameId = Interlocked.Increment(ref currentFrameId);
                        long keyFrameId;

                        if (isKeyFrame)
                        {
                            keyFrameId = Interlocked.Increment(ref currentKeyFrameId);
                        }
                        else
                        {
                            keyFrameId = Interlocked.Read(ref currentKeyFrameId);
                        }

                        // The send time is UTC shifted by timeOffsetInMs.
                        ScreenFrameMessage message = new ScreenFrameMessage(
                                frame.Length,
                                frameId,
                                isKeyFrame,
                                keyFrameId,
                                DateTime.UtcNow.AddMilliseconds(timeOffsetInMs),
                                frame.Data);

                        // Goes straight to the peer only when P2P is enabled and the network
                        // manager asks for the direct connection; otherwise it uses the network
                        // manager.
                        if (Settings.GlobalSettings.EnableP2P && networkManager.SwitchToDirectConnection)
                        {
                            this.directConnection.SendToPeer(message);
                        }
                        else
                        {
                            this.networkManager.SendMessage(message);
                        }
                    });
        }

        public MacScreenshotEncoder(
                IntPtr webmWriter,
                int width,
                int height,
                int bitrate,
                int framerate)
        {
            // Packets carry the encoder's timestamp into the WebM file; with a zero writer handle
            // they are dropped.
            encoder = new MacScreenEncoder(
                    width,
                    height,
                    bitrate,
                    framerate,
                    (data, length, isKeyFrame, timestamp) =>
                    {
                        if (webmWriter != IntPtr.Zero)
                        {
                            VpxCppMethods.WebMWriterAddFrame(webmWriter, data, length, isKeyFrame, timestamp);
                        }
                    });
        }

        public int Encode(NSImage screenshot, long timestamp, bool forceNextKeyFrame)
        {
            return encoder.Encode(screenshot, timestamp, forceNextKeyFrame);
        }

        public int Encode(byte[] argb, int width, int height, long timestamp, bool forceNextKeyFrame)
        {
            return encoder.Encode(argb, width, height, timestamp, forceNextKeyFrame);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            // The inner encoder is disposed only on an explicit Dispose; later calls return early.
            if (disposing && encoder != null)
            {
                encoder.Dispose();
            }

            isDisposed = true;
        }
    }
}
