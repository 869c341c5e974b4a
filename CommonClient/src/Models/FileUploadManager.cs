/*
 * Uploads a list of files over the NetworkManager, one thread-pool work item per file, so files
 * are sent concurrently. Each worker announces its file with an UploadMessage Send. It then reads
 * the file in chunks of UploadFileMessage.MaxFilePartLength and sends each chunk as an
 * UploadFileMessage numbered from 1, posting chat notices at start, end and cancellation. Progress
 * is kept in two counters shared by all workers and updated with Interlocked. A CountdownEvent
 * sized to the file count drives IsBusy. Cancel sets a shared token that each worker checks before
 * every part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Common.Client;
using Common.Client.Messages;
using Common.Client.Models;

namespace Common.Client.Models
{
    public class FileUploadManager
    {
        public delegate void ErrorLogger(string message);

        public List<string> filesPathToUpload;
        public NetworkManager networkManager;
        public ErrorLogger errorLogger;
        public CancellationTokenSource uploaderCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// The running number of bytes sent over all files, added to from several worker threads.
        /// </summary>
        public long currentSentBytesRatio = 0;
        /// <summary>
        /// Grows as each worker opens its file rather than up front, so it only covers files
        /// already started.
        /// </summary>
        public long totalBytesToSend = 0;

        private CountdownEvent countdownEvent;

        /// <summary>
        /// Shared by all workers and used only under its own lock, because Random is not
        /// thread-safe.
        /// </summary>
        private static readonly Random uploadIdGenerator = new Random();

        public event EventHandler<FileUploadProgressEventArgs> OnProgress;

        public bool IsBusy
        {
            get
            {
                // Before StartUploading there is no event, so nothing reports as busy.
                if (countdownEvent == null) return false;
                return !countdownEvent.IsSet;
            }
        }

        public double PercentageProgress
        {
            get
            {
                if (totalBytesToSend == 0) return 0;

                // Because the total grows as files start, the percentage can drop. With 50 of 100
                // bytes sent it reads 50%; when a second 100-byte file starts it becomes 25%.
                var percentage = ((double)Interlocked.Read(ref currentSentBytesRatio)) / Interlocked.Read(ref totalBytesToSend);
                return percentage * 100;
            }
        }

        public FileUploadManager(NetworkManager networkManager, List<string> filesPathToUpload, ErrorLogger errorLogger = null)
        {
            this.networkManager = networkManager;
            this.filesPathToUpload = filesPathToUpload;
            this.errorLogger = errorLogger;
        }

        public void Cancel()
        {
            uploaderCancellationTokenSource.Cancel();
        }

        public void StartUploading()
        {
            // One count per file. A worker signals once when its file is skipped, cancelled or
            // finished, and IsBusy turns false when all counts are used up. Calling this again
            // replaces the event.
            countdownEvent = new CountdownEvent(filesPathToUpload.Count);

            foreach(string filePathToUpload in filesPathToUpload)
            {
                var taskItem = new FileUploadQueueItem();
                taskItem.Token = this.uploaderCancellationTokenSource.Token;
                taskItem.FilePathToUpload = filePathToUpload;

                // Each file gets its own work item, so parts from different files reach the
                // connection in no fixed order between files.
                ThreadPool.QueueUserWorkItem(SendFileCallback, taskItem);
            }
        }

        internal class FileUploadQueueItem
        {
            internal CancellationToken Token;
            internal string FilePathToUpload;
        }

        private void SendFileCallback(object state)
        {
            FileUploadQueueItem taskItem = state as FileUploadQueueItem;
            if (taskItem == null)
            {
                return;
            }

            FileInfo fileInfo = new FileInfo(taskItem.FilePathToUpload);
            // A missing file is logged, counted down and skipped, while the other files carry on.
            if (!fileInfo.Exists)
            {
                if (errorLogger != null) errorLogger("Cannot find " + taskItem.FilePathToUpload);
                countdownEvent.Signal();
                return;
            }

            FileStream fileStream;
            try
            {
                fileStream = new FileStream(taskItem.FilePathToUpload, FileMode.Open, FileAccess.Read);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                if (errorLogger != null) errorLogger("Cannot open " + taskItem.FilePathToUpload + ": " + e.Message);
                countdownEvent.Signal();
                return;
            }

            using (fileStream)
            {
                if (fileStream.Length > Int64.MaxValue)
                {
                    throw new ApplicationException("cannot upload file " + taskItem.FilePathToUpload + " because file size limit exceeded by " + networkManager.fileUploadHelper.StrFormatByteSize(fileStream.Length - Int64.MaxValue) + ".");
                }

                networkManager.chatMessageDisplayer.DisplayChatMessage(Lang.Translate("V1", "System"), Lang.Translate("V1", "UploadingFile") + " " + taskItem.FilePathToUpload, false);

                if (this.totalBytesToSend > (Int64.MaxValue - fileStream.Length))
                {
                    throw new ApplicationException("cannot upload file " + taskItem.FilePathToUpload + " because total file size limit exceeded: " + networkManager.fileUploadHelper.StrFormatByteSize(Int32.MaxValue) + ".");
                }

                // The total is added atomically because other workers may be adding their file
                // lengths at the same time.
                Interlocked.Add(ref this.totalBytesToSend, fileStream.Length);

                const int maxPacketLength = UploadFileMessage.MaxFilePartLength;
                int uploadId;
                lock (uploadIdGenerator)
                {
                    uploadId = uploadIdGenerator.Next();
                }

                // The Send announcement carries the upload id, total length and file name ahead of
                // any part, using the same id the parts will use.
                UploadMessage upload = new UploadMessage(UploadAction.Send, uploadId, fileStream.Length, fileInfo.Name, false);
                networkManager.SendMessage(upload);

                byte[] buffer = new byte[maxPacketLength];
                // The part count is rounded up. A file of 2.5 × MaxFilePartLength bytes gives 3
                // parts, the last holding the remaining half. An empty file gives 0, so only the
                // announcement is sent.
                int expectedSequences = Convert.ToInt32(Math.Ceiling(fileStream.Length / (double) maxPacketLength));
                int dataLength = 0;

                // It is an iteration of file stream
                for (int sequenceNumber = 0; sequenceNumber < expectedSequences; sequenceNumber++)
                {
                    // Cancellation is checked before each part. The receiver is told with an
                    // UploadMessage Cancel carrying the same id, and the file is counted down.
                    if (taskItem.Token.IsCancellationRequested)
                    {
                        UploadMessage uploadCancelledMessage = new UploadMessage(UploadAction.Cancel, uploadId, fileStream.Length, fileInfo.Name, false);
                        networkManager.SendMessage(uploadCancelledMessage);
                        countdownEvent.Signal();
                        networkManager.chatMessageDisplayer.DisplayChatMessage(Lang.Translate("V1", "System"), Lang.Translate("V1", "UploadCancelledForFile") + " " + fileInfo.Name, false);
                        return;
                    }

                    int bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                    // The bytes are copied out because buffer is refilled by the next read, and
                    // the part handed to the message must not change.
                    byte[] data = new byte[bytesRead];
                    Buffer.BlockCopy(buffer, 0, data, 0, bytesRead);

                    // Case1: expected file size is 100k bytes and max packet length is 65518
                    // Sequence is from 1 => sequenceNumber = 0 + 1
                    UploadFileMessage uploadFilePart = new UploadFileMessage(uploadId, sequenceNumber + 1, data, bytesRead);
                    networkManager.SendMessage(uploadFilePart);
                    
                    dataLength += bytesRead;
                    Interlocked.Add(ref this.currentSentBytesRatio, bytesRead);
                    // OnProgress is raised on this worker thread after every part, carrying the
                    // percentage over all files.
                    this.OnProgress?.Invoke(this, new FileUploadProgressEventArgs() { Percentage = this.PercentageProgress });
                }

                // Signalled only after the last part has been sent.
                countdownEvent.Signal();

                networkManager.chatMessageDisplayer.DisplayChatMessage(Lang.Translate("V1", "System"), Lang.Translate("V1", "UploadCompletedForFile") + " " + fileInfo.Name, false);
            }
        }
    }

    public class FileUploadProgressEventArgs : EventArgs
    {
        public Double Percentage { get; set; }
    }
}
