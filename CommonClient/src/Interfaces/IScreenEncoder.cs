/*
 * Two disposable encoder contracts with identical members. Each encodes either an image or a raw
 * ARGB buffer with its width and height, together with a timestamp and a key-frame flag, and
 * returns an int.
 */
using System;

namespace Common.Client.Interfaces
{
    public interface IScreenEncoder<TImage> : IDisposable
    {
        int Encode(TImage screenshot, long timestamp, bool forceNextKeyFrame);
        int Encode(byte[] argb, int width, int height, long timestamp, bool forceNextKeyFrame);
    }

    public interface IScreenshotEncoder<TImage> : IDisposable
    {
        int Encode(TImage screenshot, long timestamp, bool forceNextKeyFrame);
        int Encode(byte[] argb, int width, int height, long timestamp, bool forceNextKeyFrame);
    }

}
