/*
 * Contract for one captured image kept for recording: the image, its raw RGB bytes, size, capture
 * time, cursor handle and mouse position as percentages.
 */
using System;

namespace Common.Client.Interfaces
{
    public interface IRecordedImage<TImage>
    {
        TImage Image { get; set; }
        byte[] RGBArray { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        DateTime Timestamp { get; set; }

        IntPtr Cursor { get; set; }
        float MousePercentageX { get; set; }
        float MousePercentageY { get; set; }
    }
}
