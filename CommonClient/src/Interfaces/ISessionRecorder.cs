/*
 * Contract exposing a session's recorder, a screen picture setter, and the current cursor handle
 * and mouse position percentages.
 */
using System;

namespace Common.Client.Interfaces
{
    public interface ISessionRecorder<TImage>
    {
        IRecorder<TImage> Recorder { get; }

        void SetScreenPicture(TImage image);
        IntPtr CurrentCursorHandle { get; }
        float MousePercentageX { get; }
        float MousePercentageY { get; }
    }
}
