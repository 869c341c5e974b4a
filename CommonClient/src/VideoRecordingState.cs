/*
 * Recording states, from not recording through paused and about to record, up to recording.
 */
namespace Common.Client
{
    public enum VideoRecordingState
    {
        NotRecording = 0,
        Paused = 1,
        GoingToRecord = 2,
        Recording = 3
    }
}
