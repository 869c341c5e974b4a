/*
 * Contract for a frame handler that queues screen frame messages in a blocking collection for
 * display, with a cancellation source to stop that flow. It exposes the screen decoder, the
 * session recorder and the current decoded image, and keeps a frame count. TryAddFrame returns a
 * success flag plus an out key-frame flag.
 */
using Common.Client.Messages;
using System.Collections.Concurrent;
using System.Threading;

namespace Common.Client.Interfaces
{
    public interface IFrameHandler<TImage>
    {
        IScreenDecoder<TImage> ScreenDecoder { get; }
        ISessionRecorder<TImage> SessionRecorder { get; }
        TImage CurrentOriginalImage { get; }

        CancellationTokenSource framesToDisplayCancellationTokenSource { get; }
        BlockingCollection<ScreenFrameMessage> FramesToDisplay { get; }
        bool DoDisplayFrames { get; set; }
        long NbFrames { get; set; }

        ScreenFrameMessage LastFrameAdded { get; }

        bool TryAddFrame(ScreenFrameMessage message, out bool forceNextKeyFrame);
        void WaitForDecoderToFinish();
    }
}
