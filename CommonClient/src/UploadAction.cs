/*
 * Byte-backed upload commands, send or cancel, numbered from 1.
 */
namespace Common.Client
{
    public enum UploadAction : byte
    {
        Send = 1,
        Cancel = 2
    }
}
