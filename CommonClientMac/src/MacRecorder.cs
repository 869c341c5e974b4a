/*
 * Writes decoded screen images into a WebM file. Callers reserve an index, then post each image
 * under it into ImagesToRecord. A background thread takes images strictly in index order, copies
 * out their raw pixels, and acts by state. It opens the WebM writer and encoder on the first
 * GoingToRecord image, resumes after a pause, or encodes while Recording. SetState drives the
 * states: GoingToRecord wakes the thread, Paused keeps the timestamp offset, and NotRecording
 * waits for work in flight, closes the writer and moves the file from the temp folder to the
 * recording folder.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using AppKit;
using CoreGraphics;
using Serilog;
using Common.Client.Helpers;
using Common.Client.Interfaces;
using Common.Client.Mac.Models;
using Common.Client.Messages;
using log4net;

namespace Common.Client.Mac 
{
    public class MacRecorder : IRecorder<NSImage>
    {
        private bool disposed = false;

        private static readonly ILog log = LogManager.GetLogger("MacRecorder");

        /// <summary>
        /// A relative path, so the working file lands under the process's current directory.
        /// </summary>
        private const string WorkingDirectory = "temp";

        private readonly string destinationDirectoryPath;

        /// <summary>
        /// Returns the new value of lastIndex; callers subtract one to get their slot.
        /// </summary>
        public long IncrementIndex()
        {
            return Interlocked.Increment(ref lastIndex);
        }

        public void AddImage(long index, IRecordedImage<NSImage> recordedImage)
        {
            // An image posted at an index already in use replaces the earlier one.
            ImagesToRecord.AddOrUpdate(index, recordedImage, (key, oldValue) => recordedImage);
        }

        private string workingFilePath;
        /// <summary>
        /// Native writer handle; zero means no file is open, and CanRecord checks for that.
        /// </summary>
        private IntPtr webmWriter = IntPtr.Zero;
        private IScreenshotEncoder<NSImage> screenshotEncoder;

        private DateTime firstMessageSegmentTime;
        /// <summary>
        /// Nanoseconds carried over from before a pause and added to later timestamps.
        /// </summary>
        private long recordingTimestampOffset = 0;
        private long currentRecordingTimestamp = 0;

        public CancellationTokenSource RecordingCancellationTokenSource { get; private set; } = new CancellationTokenSource();

        public ConcurrentDictionary<long, IRecordedImage<NSImage>> ImagesToRecord { get; private set; } = new ConcurrentDictionary<long, IRecordedImage<NSImage>>();

        private readonly Thread recordingThread;

        /// <summary>
        /// Number of images being processed; StopRecording and Dispose wait until it reaches zero.
        /// </summary>
        private long currentlyRecording = 0;
        /// <summary>
        /// The next index the recording thread waits for.
        /// </summary>
        private long currentIndex = 0;
        private long lastIndex = 0;
        private VideoRecordingState _recordingState = VideoRecordingState.NotRecording;
        public VideoRecordingState RecordingState
        {
            get => _recordingState;
            set
            {
                _recordingState = value;

                // Leaving recording resets both counters and drops queued images, so the next
                // session starts again at index 0.
                if (_recordingState.Equals(VideoRecordingState.NotRecording))
                {
                    Interlocked.Exchange(ref lastIndex, 0);
                    Interlocked.Exchange(ref currentIndex, 0);
                    ImagesToRecord.Clear();
                }
            }
        }

        private bool _isRecording;
        private ManualResetEvent RecordImageEvent = new ManualResetEvent(false);
        public bool IsRecording
        {
            get => _isRecording;
            set
            {
                _isRecording = value;

                if (_isRecording)
                {
                    RecordImageEvent.Set();
                }
                else
                {
                    RecordImageEvent.Reset();
                }
            }
        }

        public bool CanRecord => webmWriter != IntPtr.Zero;

        /// <summary>
        /// Reuses the working file's name in the destination folder; it has a name only after
        /// Initialize has set workingFilePath.
        /// </summary>
        public string FinalDestinationFilePath
        {
            get
            {
                // Use the previous filename
                string workingFileName = Path.GetFileNameWithoutExtension(workingFilePath);
                // Add .webm extension
                return Path.Combine(destinationDirectoryPath, workingFileName + ".webm");
            }
        }

        public MacRecorder(string remoteSupportId)
        {
            // Builds the folder path from the recording directory, a "Recorded sessions" folder
            // and remoteSupportId; the folder is created at construction.
            destinationDirectoryPath = Path.Combine(
                    Settings.GlobalSettings.RecordingDirectory,
                    "Recorded sessions",
                    remoteSupportId);

            Directory.CreateDirectory(destinationDirectoryPath);

            recordingThread = new Thread(() => { RecordImage(); }) { IsBackground = true, Name = "Record Images" };
            recordingThread.Start();
        }

        private void RecordImage()
        {
            while (!RecordingCancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Blocks up to 5 s while the event is reset; once recording sets it, the loop
                    // polls without waiting.
                    RecordImageEvent.WaitOne(5000);

                    var index = Interlocked.Read(ref currentIndex);

                    // Only the image at currentIndex is taken, so a missing index holds back every
                    // later one until it arrives. In other states images stay queued.
                    if (ImagesToRecord.TryGetValue(index, out var image))
                    {
                        var recordedImage = (RecordedImage)image;

                        if (VideoRecordingState.GoingToRecord.Equals(RecordingState) ||
                            VideoRecordingState.Recording.Equals(RecordingState))
                        {
                            ImagesToRecord.TryRemove(index, out _);

                            // Counted before processing; ProcessRecordedImage decrements in its
                            // finally block.
                            Interlocked.Increment(ref currentlyRecording);

                            ProcessRecordedImage(recordedImage);

                            // Moves to the next slot only after the image is handled.
                            Interlocked.Increment(ref currentIndex);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    log.Info("Recording image thread have been canceled");
                }
                catch (ThreadAbortException)
                {
                    log.Info("Recording image main thread have been aborted");
                }
                catch (Exception e)
                {
                    log.Error("An error occurred while recording image", e);
                }
            }
        }

        /// <summary>
        /// Applies the cursor, copies the raw pixels, then acts by state. On the first
        /// GoingToRecord image with no writer, the image only opens the writer with its size and
        /// timestamp and is not encoded. With a writer open, as after a pause, it resumes
        /// recording. The image is disposed in every case.
        /// </summary>
        public void ProcessRecordedImage(object state)
        {
            RecordedImage recordedImage = state as RecordedImage;

            using (new NSAutoreleasePool())
            {
                try
                {
                    recordedImage.ApplyCursor();

                    if (!MacScreenEncoder.TryRetrieveNSImageRawRGBData(recordedImage.Image,
                                                                    out byte[] rgbValues,
                                                                    out int deviceWidth,
                                                                    out int deviceHeight))
                    {
                        // Returning here still runs the finally block, so the counter is
                        // decremented and the image disposed.
                        Log.Error("Cannot retrieve raw rgb data from copied image");
                        return;
                    }
                    recordedImage.RGBArray = rgbValues;

                    switch (RecordingState)
                    {
                        case VideoRecordingState.GoingToRecord:
                            if (!CanRecord)
                            {
                                Initialize(
                                        recordedImage.Width,
                                        recordedImage.Height,
                                        recordedImage.Timestamp);
                            }
                            else
                            {
                                ResumeRecord(recordedImage);
                            }
                            break;
                        case VideoRecordingState.Recording:
                            DoRecord(recordedImage);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("An error occurred during recorded image processing: {0}", e);
                }
                finally
                {
                    Interlocked.Decrement(ref currentlyRecording);
                    recordedImage?.Image?.Dispose();
                }
            }
        }

        public void Initialize(int width, int height, DateTime timestamp)
        {
            Directory.CreateDirectory(WorkingDirectory);
            // The file name carries the local time to the second.
            workingFilePath = Path.Combine(WorkingDirectory, string.Format("SessionRecord_{0:yyyyMMddHHmmss}.webm", DateTime.Now));
            firstMessageSegmentTime = timestamp;
            recordingTimestampOffset = 0;
            // The writer gets the full bitrate and the encoder half of it. If the writer cannot be
            // created, no encoder is made and CanRecord stays false, so the next GoingToRecord
            // image tries again.
            webmWriter = VpxCppMethods.WebMWriterCreate(workingFilePath,
                                           width,
                                           height,
                                           Settings.VideoSettings.Bitrate,
                                           Settings.VideoSettings.Framerate);
            if (webmWriter != IntPtr.Zero)
            {
                screenshotEncoder  = new MacScreenshotEncoder(webmWriter,
                                                width,
                                                height,
                                                Settings.VideoSettings.Bitrate / 2,
                                                Settings.VideoSettings.Framerate);
            }
        }

        public void DoRecord(IRecordedImage<NSImage> recordedImage)
        {
            // Swaps bytes 0 and 2 of each 4-byte pixel in place before encoding.
            MacScreenEncoder.ReorderNSImageRawRGBData(
                    recordedImage.RGBArray,
                    recordedImage.Width,
                    recordedImage.Height);

            // Milliseconds since the segment started, times 10^6, plus the pause offset. For
            // example, 40 ms after the start with no offset gives 40,000,000.
            currentRecordingTimestamp = ((long)(recordedImage.Timestamp - firstMessageSegmentTime).TotalMilliseconds) * 1000 * 1000 + recordingTimestampOffset;

            screenshotEncoder.Encode(
                    recordedImage.RGBArray,
                    recordedImage.Width,
                    recordedImage.Height,
                    currentRecordingTimestamp,
                    false);
        }

        public void ResumeRecord(IRecordedImage<NSImage> recordedImage)
        {
            // Sets the segment start to this image, so its elapsed time is 0 and only the stored
            // offset carries over.
            RecordingState = VideoRecordingState.Recording;

            // Reset timestamp
            firstMessageSegmentTime = recordedImage.Timestamp;

            // Reset current index
            Interlocked.Exchange(ref currentIndex, lastIndex - 1);

            DoRecord(recordedImage);
        }

        /** Return true if succesfully start/stop recording, false otherwise **/
        public bool SetState(VideoRecordingState state)
        {
            switch (state)
            {
                case VideoRecordingState.GoingToRecord:
                    RecordingState = VideoRecordingState.GoingToRecord;
                    IsRecording = true;
                    break;
                case VideoRecordingState.Paused:
                    RecordingState = VideoRecordingState.Paused;
                    IsRecording = false;
                    // Stores the last timestamp, so after resuming the timeline continues from
                    // where the pause began.
                    recordingTimestampOffset = currentRecordingTimestamp;
                    break;
                case VideoRecordingState.NotRecording:
                    // The setter clears the queue and counters; the writer is then closed, and the
                    // result of moving the file is returned.
                    RecordingState = VideoRecordingState.NotRecording;
                    IsRecording = false;
                    StopRecording();
                    return Save();
            }
            return true;
        }

        private void StopRecording()
        {
            // Lets an image being processed finish before the encoder and writer go away.
            while (Interlocked.Read(ref currentlyRecording) > 0)
            {
                System.Threading.Thread.Sleep(500);
            }

            screenshotEncoder?.Dispose();

            if (CanRecord)
            {
                VpxCppMethods.WebMWriterDestroy(webmWriter);
            }

            // Clearing the handle makes CanRecord false, so the next GoingToRecord opens a new
            // file.
            webmWriter = IntPtr.Zero;

            firstMessageSegmentTime = DateTime.MinValue;
        }

        private bool Save()
        {
            // Copy file to special directory
            if (File.Exists(workingFilePath))
            {
                // Overwrites any file of that name in the destination, then removes the working
                // copy; returns false if no file was written, for example when the writer was
                // never created.
                File.Copy(workingFilePath, FinalDestinationFilePath, true);
                File.Delete(workingFilePath);
                return true;
            }
            else
            {
                log.Error($"Cannot find generated webm file [{workingFilePath}]");
                return false;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Cancels, waits for work in flight, then sets the event so a thread in WaitOne
                // wakes, sees the cancellation and ends before Join returns.
                RecordingCancellationTokenSource.Cancel();

                while (Interlocked.Read(ref currentlyRecording) > 0)
                {
                    System.Threading.Thread.Sleep(500);
                }

                RecordImageEvent.Set();
                recordingThread?.Join();
            }

            // The encoder and writer are released even when called with disposing false.
            screenshotEncoder?.Dispose();

            if (CanRecord)
            {
                VpxCppMethods.WebMWriterDestroy(webmWriter);
            }

            disposed = true;
        }
    }
}
