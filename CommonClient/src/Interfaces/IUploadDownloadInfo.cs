/*
 * Contract exposing counts of bytes uploaded and downloaded as longs.
 */
namespace Common.Client.Interfaces
{
    public interface IUploadDownloadInfo
    {
        long NbBytesUploaded { get; }
        long NbBytesDownloaded { get; }
    }
}
