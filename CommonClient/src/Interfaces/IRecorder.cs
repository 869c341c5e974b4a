/*
 * Contract for a disposable video recorder that collects images in a concurrent dictionary keyed
 * by a long index, which comes from IncrementIndex and is passed to AddImage. It tracks a
 * recording state and exposes initialize, record and resume steps.
 */
using Common.Client.Helpers;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Common.Client.Interfaces
{
    public interface IRecorder<TImage> : IDisposable
    {
        CancellationTokenSource RecordingCancellationTokenSource { get; }
        ConcurrentDictionary<long, IRecordedImage<TImage>> ImagesToRecord { get; }

        long IncrementIndex();
        void AddImage(long index, IRecordedImage<TImage> recordedImage);

        VideoRecordingState RecordingState { get; set; }
        bool IsRecording { get; set; }
        bool CanRecord { get; }
        string FinalDestinationFilePath { get; }
        /// <summary>
        /// The single object parameter matches the WaitCallback and TimerCallback delegate
        /// signatures, so this method can be queued on the thread pool or run by a timer.
        /// </summary>
        void ProcessRecordedImage(object state);
        bool SetState(VideoRecordingState state);

        void ResumeRecord(IRecordedImage<TImage> recordedImage);
        void DoRecord(IRecordedImage<TImage> recordedImage);
        void Initialize(int width, int height, DateTime timestamp);
    }
}
