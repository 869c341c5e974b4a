/*
 * Disposable decoder contract: Decode takes a byte buffer with a length, and DecodeNext yields an
 * image.
 */
using System;

namespace Common.Client.Interfaces
{
    public interface IScreenDecoder<TImage> : IDisposable
    {
        bool Decode(byte[] frame, int length);
        TImage DecodeNext();
    }
}
