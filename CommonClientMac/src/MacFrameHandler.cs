/*
 * Receives encoded screen frames, rejects those out of order, and queues the rest for one
 * background thread. That thread decodes each frame into NSImages and keeps the latest one as the
 * current image. While the window is active, it also hands that image to the session recorder.
 * While recording runs, it queues copies to the video recorder under reserved indices. TryAddFrame
 * is the producer and DecodeAndDisplayFrame the consumer of FramesToDisplay. Window activity
 * arrives as a "WindowActivityChange" notification and is kept in a static flag shared by every
 * instance.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Foundation;
using Common.Client.Helpers;
using Common.Client.Interfaces;
using Common.Client.Mac.Models;
using Common.Client.Messages;
using AppKit;
using log4net;

namespace Common.Client.Mac
{
    public class MacFrameHandler : IFrameHandler<NSImage>
    {
        private static readonly ILog log = LogManager.GetLogger("MacFrameHandler");

        private readonly NSNotificationCenter notificationCenter = NSNotificationCenter.DefaultCenter;
        private readonly Thread framesToDisplayThread;

        /// <summary>
        /// Static, so one notification updates the flag for every handler; starts as true.
        /// </summary>
        private static bool isWindowsActive = true;

        /// <summary>
        /// Unbounded queue that links TryAddFrame to the decoding thread.
        /// </summary>
        public BlockingCollection<ScreenFrameMessage> FramesToDisplay { get; private set; } = new BlockingCollection<ScreenFrameMessage>();

        public CancellationTokenSource framesToDisplayCancellationTokenSource { get; } = new CancellationTokenSource();

        /// <summary>
        /// The loop checks this only between frames, so a thread blocked in Take also needs the
        /// token cancelled before it notices.
        /// </summary>
        public bool DoDisplayFrames { get; set; } = true;

        private bool IsDecodingThreadRunning;

        /// <summary>
        /// Static and written by the decoding thread; these values appear only in log messages.
        /// </summary>
        private static long currentFrameId = 0;
        private static long currentKeyFrameId = 0;

        private NSImage currentImage;
        public NSImage CurrentOriginalImage => currentImage;

        private DateTime latestProcessedFrame = DateTime.MinValue;

        private long nbFrames;
        /// <summary>
        /// Each read and each write of the counter is atomic through Interlocked; the decoding
        /// thread adds one per decoded image.
        /// </summary>
        public long NbFrames
        {
            get => Interlocked.Read(ref nbFrames);
            set => Interlocked.Exchange(ref nbFrames, value);
        }

        /// <summary>
        /// The last message accepted into the queue; TryAddFrame compares new frames against it.
        /// </summary>
        public ScreenFrameMessage LastFrameAdded { get; private set; } = null;

        public IScreenDecoder<NSImage> ScreenDecoder { get; private set; }

        public ISessionRecorder<NSImage> SessionRecorder { get; private set; }

        public MacFrameHandler(IScreenDecoder<NSImage> screenDecoder, ISessionRecorder<NSImage> sessionRecorder)
        {
            ScreenDecoder = screenDecoder;
            SessionRecorder = sessionRecorder;

            // The notification's object is expected to be an NSNumber that holds a bool.
            notificationCenter.AddObserver((NSString)"WindowActivityChange", OnWindowActivityChange);

            // Started by the constructor, so decoding begins at once; as a background thread it
            // does not keep the process alive.
            framesToDisplayThread = new Thread(() => { DecodeAndDisplayFrame(); }) { IsBackground = true, Name = "Decode and Display Frame" };
            framesToDisplayThread.Start();
        }

        /// <summary>
        /// A null object or one that is not an NSNumber leaves the flag unchanged.
        /// </summary>
        private void OnWindowActivityChange(NSNotification notification)
        {
            if (notification.Object != null)
            {
                var number = notification.Object as NSNumber;
                if (number != null)
                {
                    isWindowsActive = number.BoolValue;
                }
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void DecodeAndDisplayFrame()
        {
            IsDecodingThreadRunning = true;

            while (DoDisplayFrames)
            {
                try
                {
                    // Wait for the next frame and remove it from the blocking collection
                    var message = FramesToDisplay.Take(framesToDisplayCancellationTokenSource.Token);

                    currentKeyFrameId = message.KeyFrameId;
                    currentFrameId = message.FrameId;
                    latestProcessedFrame = message.SentTime;

                    // One compressed frame can yield zero or more images, so DecodeNext is drained
                    // until it returns null.
                    if (ScreenDecoder.Decode(message.Data, message.FrameLength))
                    {
                        NSImage image = null;
                        do
                        {
                            image = ScreenDecoder.DecodeNext();
                            if (image == null)
                            {
                                break;
                            }
                            currentImage = image;

                            if (isWindowsActive)
                            {
                                // The session recorder's picture is refreshed only while the
                                // window is active.
                                SessionRecorder.SetScreenPicture(CurrentOriginalImage);
                            }

                            // Copies go to the video recorder in every state except NotRecording
                            // and Paused.
                            if (!VideoRecordingState.NotRecording.Equals(SessionRecorder.Recorder.RecordingState) &&
                                !VideoRecordingState.Paused.Equals(SessionRecorder.Recorder.RecordingState))
                            {
                                var decodedImage = image;
                                // The slot index is reserved on this thread, as IncrementIndex()
                                // minus one, before queuing. Images therefore keep decode order
                                // even if pool work runs out of order. The first call moves the
                                // recorder's counter from 0 to 1 and passes 0, the index its
                                // thread waits for first.
                                ThreadPool.QueueUserWorkItem(new WaitCallback((state) =>
                                {
                                    // Move this image to the recorder
                                    long imageIndex = (long)state;

                                    // A copy is handed over because the recorder disposes the
                                    // image after processing, while currentImage keeps the
                                    // original.
                                    var imageClone = decodedImage.Copy() as NSImage;

                                    if (imageClone != null)
                                    {
                                        SessionRecorder.Recorder.AddImage(imageIndex, new RecordedImage()
                                        {
                                            Timestamp = message.SentTime,
                                            Width = (int)imageClone.CGImage.Width,
                                            Height = (int)imageClone.CGImage.Height,
                                            Image = imageClone,
                                            Cursor = IntPtr.Zero,
                                            MousePercentageX = SessionRecorder.MousePercentageX,
                                            MousePercentageY = SessionRecorder.MousePercentageY
                                        });
                                    }
                                }), SessionRecorder.Recorder.IncrementIndex() - 1);
                            }

                            NbFrames++;

                        } while (image != null);
                    }
                }
                catch (OperationCanceledException)
                {
                    // The loop keeps running while DoDisplayFrames is true, and each further Take
                    // on the cancelled token throws again.
                    log.Info("Frame decoding and displaying have been canceled");
                }
                catch (Exception e)
                {
                    // Any other error drops the current frame only; the loop goes on with the next
                    // one.
                    log.Error("An error occurred while decoding screenshot", e);
                }
            }

            IsDecodingThreadRunning = false;
        }

        /// <summary>
        /// Polls every 100 ms until the decoding thread leaves its loop; returns at once if the
        /// thread is not running.
        /// </summary>
        public void WaitForDecoderToFinish()
        {
            while (IsDecodingThreadRunning)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Accepts a frame only if it follows LastFrameAdded; the first frame is always accepted.
        /// Example with last frame id 10 and key id 3: frame 9 is rejected; a key frame with key id
        /// 2 is rejected; an inter frame with key id 4 is rejected and forces a key frame; inter
        /// frame 12 is rejected and forces a key frame. Key frames skip the consecutive-id check,
        /// so key frame 11 with key id 4 is accepted and the stream recovers.
        /// </summary>
        public bool TryAddFrame(ScreenFrameMessage message, out bool forceNextKeyFrame)
        {
            forceNextKeyFrame = false;

            // An older frame is dropped without asking for a key frame.
            if (LastFrameAdded != null && message.FrameId < LastFrameAdded.FrameId)
            {
                log.WarnFormat("Ignoring frame [id: {0}, sent: {1}, length: {2}] since current frame [id: {3}] is newer",
                        message.FrameId,
                        message.SentTime.ToString("O"),
                        message.FrameLength,
                        currentFrameId);
                return false;
            }

            if (LastFrameAdded != null && message.IsKeyFrame && message.KeyFrameId < LastFrameAdded.KeyFrameId)
            {
                log.WarnFormat("Ignoring key frame [key frame id: {0}, sent: {1}, length: {2}] since current key frame [key frame id: {3}] is newer",
                        message.KeyFrameId,
                        message.SentTime.ToString("O"),
                        message.FrameLength,
                        currentFrameId);
                return false;
            }

            if (LastFrameAdded != null && !message.IsKeyFrame && message.KeyFrameId > LastFrameAdded.KeyFrameId)
            {
                log.WarnFormat("Ignoring inter frame [id: {0}, sent: {1}, length: {2}] since interframe of a key frame [id: {3}] not received yet (current frame [id: {4}]) - forcing next key frame",
                        message.FrameId,
                        message.SentTime.ToString("O"),
                        message.FrameLength,
                        message.KeyFrameId,
                        currentKeyFrameId);
                forceNextKeyFrame = true;
                return false;
            }

            if (LastFrameAdded != null && !message.IsKeyFrame && message.FrameId != LastFrameAdded.FrameId + 1)
            {
                log.WarnFormat("Skipping inter frame [id: {0}, sent: {1}, length: {2}] since its frame id is unexpected [expected frame id: {3}] - forcing next key frame",
                        message.FrameId,
                        message.SentTime.ToString("O"),
                        message.FrameLength,
                        currentFrameId + 1);
                forceNextKeyFrame = true;
                return false;
            }

            // LastFrameAdded is set only after the frame is queued, so rejected frames never
            // become the new baseline.
            FramesToDisplay.Add(message);
            LastFrameAdded = message;
            return true;
        }
    }
}
