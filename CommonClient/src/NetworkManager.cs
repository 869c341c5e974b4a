/*
 * Keeps a TLS connection to a relay server. Connect opens the socket, authenticates, writes a
 * handshake for the sharer or viewer role and starts a background thread running Listen.
 * SendMessage writes messages under lockSend so that concurrent callers don't interleave bytes,
 * and it adds each one to NbBytesUploaded. A one-second timer started in the constructor
 * reconnects through Disconnect then Connect whenever tryReconnect is true. isListening gates
 * sending: Connect sets it before any message goes out, and Disconnect clears it first.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using Common.Client.Helpers;
using Common.Client.Interfaces;
using Common.Client.Messages;
using Common.Client.Models;
using Common.Client.Settings;
using log4net;

namespace Common.Client
{
    public partial class NetworkManager : IUploadDownloadInfo
    {
        private static readonly ILog log = LogManager.GetLogger("NetworkManager");
        internal TcpClient Client { get; private set; }
        internal SslStream Stream { get; private set; }
        public long NbBytesUploaded { get; private set; }
        public long NbBytesDownloaded { get; private set; }
        private readonly IProcessMessage messageProcessor;
        public readonly FileUploadHelper fileUploadHelper;
        private readonly DesktopHelper desktopHelper;
        public readonly IDisplayChatMessage chatMessageDisplayer;
        private readonly IDisplayStatusMessage statusMessageDisplayer;
        private Thread relayListener;
        private Timer reconnectingTimer;
        private readonly ConcurrentDictionary<int, UploadedFile> files;
        private readonly object lockSend = new object();
        private readonly object lockReconnect = new object();
        private readonly ConnectionInfo info;
        private bool isListening;
        /// <summary>
        /// Read by the reconnect timer on every tick; when true, the next tick drops the connection
        /// and reopens it.
        /// </summary>
        private bool tryReconnect;
        public bool SwitchToDirectConnection;

        public NetworkManager(ConnectionInfo info, IProcessMessage messageProcessor, FileUploadHelper fileUploadHelper, DesktopHelper desktopHelper, IDisplayChatMessage chatMessageDisplayer, IDisplayStatusMessage statusMessageDisplayer)
        {
            this.info = info;
            this.messageProcessor = messageProcessor;
            this.fileUploadHelper = fileUploadHelper;
            this.desktopHelper = desktopHelper;
            this.chatMessageDisplayer = chatMessageDisplayer;
            this.statusMessageDisplayer = statusMessageDisplayer;
            files = new ConcurrentDictionary<int, UploadedFile>();
            // Ticks start one second after construction and repeat every second, whether or not
            // Connect has been called.
            reconnectingTimer = new Timer(CallbackReconnect, null, 1000, 1000);
        }

        private void CallbackReconnect(object state)
        {
            // TryEnter instead of lock makes a tick that overlaps a running reconnect skip rather
            // than queue behind it.
            if (Monitor.TryEnter(lockReconnect) == false)
            {
                return;
            }
            try
            {
                if (tryReconnect)
                {
                    log.Debug("Try reconnecting");
                    // Cleared before the attempt so that a successful Connect isn't repeated. The
                    // catch sets it again, so a failed attempt is retried on the next tick, about
                    // a second later.
                    tryReconnect = false;
                    Disconnect();
                    Connect();
                }
            }
            catch (Exception e)
            {
                log.Error("An error occurred while trying to reconnect", e);
                tryReconnect = true;
            }
            finally
            {
                Monitor.Exit(lockReconnect);
            }
        }

        public void Connect(bool isWakingOnLan = false, bool isWolFirstAttempt = false)
        {
            // The TcpClient constructor connects synchronously and throws if the host can't be
            // reached, before any TLS work starts.
            Client = new TcpClient(info.RelayHostname, info.Port);
            Stream = new SslStream(Client.GetStream(), false, CertificateUtils.App_CertificateValidation);
            try
            {
                // Only TLS 1.2 is offered and certificate revocation isn't checked;
                // CertificateUtils.App_CertificateValidation decides whether the certificate is
                // accepted.
                Stream.AuthenticateAsClient(info.RelayHostname, null, SslProtocols.Tls12, false);
            }
            catch (IOException e)
            {
                // The IOException is logged and not rethrown, so the handshake write below still
                // runs.
                log.Error("An error occured while authenticating client", e);
                if (e.InnerException != null)
                {
                    var socketException = e.InnerException as SocketException;
                    if (socketException != null)
                    {
                        log.Error("This is the inner exception", socketException);
                    }
                }
            }
            if (ConnectionInfo.IsSharerRole(info.Role))
            {
                // The boolean argument is true only for the UnattendedSharer role.
                Stream.Write(new SharerConnectionMessage(info.RoomId, info.Username, ConnectionInfo.ConnectionRole.UnattendedSharer.Equals(info.Role)).GetRawMessage());
            }
            else
            {
                Stream.Write(new ViewerConnectionMessage(info.RoomId, info.Username, info.UserId, GlobalSettings.MachineId, info.ComputerName, info.WebSessionId, info.Password, (byte)info.Role).GetRawMessage());
            }
            Stream.Flush();
            // Connected reflects the socket's state as of its last I/O, which here is the
            // handshake write and flush.
            if (!Client.Connected)
            {
                log.Error("An error occurred while connecting to relay server: " + info.RelayHostname);
                throw new Exception("Failed to connect to remote host: " + info.RelayHostname + ":" + 443); //443=Tcp port
            }
            // This is a non-short-circuit OR, so the message is shown unless this is a later
            // wake-on-LAN attempt. With isWakingOnLan true and isWolFirstAttempt false it is
            // skipped.
            if (!isWakingOnLan | isWolFirstAttempt)
            {
                chatMessageDisplayer.DisplayChatMessage(Lang.Translate("V1", "System"), Lang.Translate("V1", "ConnectedToRelayServer"), false);
            }
            // Must be set before the SendMessage call below, which sends nothing while isListening
            // is false.
            isListening = true;
            // If we are the viewer, send the room type to the sharer
            if (ConnectionInfo.ConnectionRole.Viewer.Equals(info.Role) && (!isWakingOnLan | isWolFirstAttempt))
            {
                statusMessageDisplayer.DisplayStatusMessage(Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared"), null);
                SendMessage(new GetRoomUsernamesMessage(GetRoomUsernamesReason.UpdateRoomUserList, null));
            }
            // A background thread doesn't keep the process alive at exit.
            relayListener = new Thread(() => Listen())
            {
                IsBackground = true,
                Priority = ThreadPriority.Normal,
                Name = "Listen to relay server"
            };
            relayListener.Start();
        }

        public void Disconnect()
        {
            // Cleared first so that SendMessage calls made during teardown return early.
            isListening = false;
            if (Stream != null)
            {
                Stream.Close();
                Stream = null;
            }
            if (Client != null)
            {
                Client.Close();
                Client = null;
            }
            if (relayListener != null)
            {
                // Waits at most one second. If Listen hasn't returned by then, Disconnect returns
                // anyway, and relayListener still refers to the old thread.
                relayListener.Join(1000);
            }
        }

        public void SendMessage(GenericMessage message)
        {
            // Messages sent before Connect or after Disconnect, and null messages, are dropped
            // without logging.
            if (!isListening || message == null)
            {
                return;
            }
            lock (lockSend)
            {
                // lockSend serializes the whole write, flush and count sequence across threads.
                if (Stream.CanWrite)
                {
                    try
                    {
                        var raw = message.GetRawMessage();
                        Stream.Write(raw);
                        Stream.Flush();
                        // Adds the length that GenericMessage.ParseMessageLength reads from the
                        // raw bytes, and only after a write and flush that didn't throw.
                        NbBytesUploaded += GenericMessage.ParseMessageLength(raw);
                    }
                    catch (SocketException e)
                    {
                        // Send failures are logged and swallowed; the message is lost and the
                        // caller isn't told.
                        log.Error("Socket exception occurred while sending message type " + message.Type);
                        log.Error(e);
                    }
                    catch (Exception e)
                    {
                        log.Error("An error occurred while sending message type " + message.Type, e);
                    }
                }
            }
        }
    }
}
