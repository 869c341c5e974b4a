using System;
using Common.Client.Messages;
using Common.Client.Models;

namespace Common.Client
{
    public partial class NetworkManager
    {
        /// <summary>
        /// Reads the relay's messages until the connection is closed or lost; a lost connection is left to CallbackReconnect
        /// </summary>
        private void Listen()
        {
            var stream = Stream;
            try
            {
                while (isListening)
                {
                    int bytesRead;
                    var rawMessage = GenericMessage.Read(stream, out bytesRead, (content, args) => log.Error(content));

                    if (bytesRead < GenericMessage.CommonHeaderLength)
                    {
                        if (isListening)
                        {
                            log.Error("Connection to relay server lost");
                            tryReconnect = true;
                        }
                        return;
                    }

                    NbBytesDownloaded += bytesRead;

                    GenericMessage message;
                    if (!GenericMessage.TryParse(rawMessage, stream, bytesRead, out message))
                    {
                        continue;
                    }

                    try
                    {
                        switch (message)
                        {
                            case UploadMessage uploadMessage:
                                ProcessUploadMessage(uploadMessage);
                                break;

                            case UploadFileMessage uploadFileMessage:
                                ProcessUploadFileMessage(uploadFileMessage);
                                break;

                            default:
                                desktopHelper.SwitchToInputDesktopIfNeeded();
                                messageProcessor.ProcessMessage(message);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("An error occurred while processing message type " + message.Type, e);
                    }
                }
            }
            catch (Exception e)
            {
                if (isListening)
                {
                    log.Error("An error occurred while listening to relay server", e);
                    tryReconnect = true;
                }
            }
        }

        private void ProcessUploadMessage(UploadMessage message)
        {
            UploadedFile file;
            switch (message.Action)
            {
                case UploadAction.Send:
                    var destinationFilePath = fileUploadHelper.GetFileUploadDestinationFilePath(info.Role, message.Filename, message.IsForClipboard);
                    file = new UploadedFile(message.UploadId, message.Filename, message.Length, destinationFilePath);
                    if (!files.TryAdd(message.UploadId, file))
                    {
                        log.Error("Upload " + message.UploadId + " is already in progress");
                        file.Dispose();
                    }
                    break;

                case UploadAction.Cancel:
                    if (files.TryRemove(message.UploadId, out file))
                    {
                        log.Info("Upload cancelled for file " + file.Filename);
                        file.Dispose();
                    }
                    break;
            }
        }

        private void ProcessUploadFileMessage(UploadFileMessage message)
        {
            UploadedFile file;
            if (!files.TryGetValue(message.UploadId, out file))
            {
                log.Error("Received a part of unknown upload " + message.UploadId);
                return;
            }

            try
            {
                if (file.AppendData(message))
                {
                    files.TryRemove(message.UploadId, out file);
                    file.Dispose();
                    log.Info("Upload completed for file " + file.DestinationFilePath);
                }
            }
            catch (Exception)
            {
                files.TryRemove(message.UploadId, out file);
                file.Dispose();
                throw;
            }
        }
    }
}
