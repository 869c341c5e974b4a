/*
 * Runs a UDP peer-to-peer channel on one socket bound to a port the OS picks, alongside a listener
 * thread and four background loops. TryConnecting checks a peer's advertised addresses and adds it
 * as Connecting. The hole-punch loop then sends it encrypted probes every second, and an
 * acknowledgement matching a recorded hash marks it Connected, after which the keep-alive loop
 * probes it every five seconds. The eviction loop resets silent peers to Connecting, or removes
 * them after the attempt limit, and a cleanup loop drops hashes that went unacknowledged for ten
 * seconds. Incoming datagrams are accepted only from endpoints matching a known peer, are
 * decrypted with that peer's key, and are either handled here or passed to the message callback;
 * status changes go to the DirectConnectionEvent callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Common.Client.Extensions;
using Common.Client.Helpers;
using Common.Client.Messages;

namespace Common.Client
{
    public class DirectConnection
    {
        /// <summary>
        /// A peer is evicted once this long passes without an ack, or, while it is Connecting,
        /// since its CreatedAt.
        /// </summary>
        private static readonly TimeSpan MaxTimeWithNoReplyBeforeEviction = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Sent-message hashes older than this are purged from the ack cache, so a later ack for
        /// them is logged as unknown.
        /// </summary>
        private static readonly TimeSpan MaxTimeWaitingForAck = TimeSpan.FromSeconds(10);

        private readonly Action<string> log;
        /// <summary>
        /// Receives every decrypted message the listener does not handle itself, plus messages that
        /// come back through ProcessRawMessage.
        /// </summary>
        private readonly Action<GenericMessage> ProcessDirectMessage;
        private readonly Action<DirectConnectionEvent> OnDirectConnectionStatusChanged;

        private UdpClient Listener;
        private readonly Thread ListeningThread;
        private Thread KeepAliveThread;
        private Thread HolePunchingThread;
        private Thread EvictPeerThread;
        private Thread MessagesSha256ToBeAcknowledgedCacheThread;

        /// <summary>
        /// Loop periods: hole punching every 1 s, keep-alives every 5 s, eviction checks every 1 s.
        /// </summary>
        private const int DelayInMsBetweenHolePunch = 1000;
        private const int DelayInMsBetweenKeepAliveMessage = 5000;
        private const int DelayInMsBetweenEvictionCheck = 1000;
        
        /// <summary>
        /// One token source ends every background loop and is also passed by ref to
        /// FragmentHelper's constructor; Disconnect cancels it.
        /// </summary>
        private CancellationTokenSource ListenerCancellationTokenSource;

        /// <summary>
        /// Maps the SHA-256 of each sent hole-punch or keep-alive plaintext to the target peer id
        /// and its send time, so an incoming AckMessage can be traced back to its peer.
        /// </summary>
        private ConcurrentDictionary<string, KeyValuePair<Guid, DateTime>> MessagesSha256ToBeAcknowledgedCache;

        /// <summary>
        /// Known peers keyed by ClientId; the loops and listener work items all read and change it
        /// concurrently.
        /// </summary>
        private ConcurrentDictionary<Guid, Peer> Peers;

        /// <summary>
        /// These stay IPAddress.None until LoadNetworkInfo fills them; None means unknown and
        /// disables the matching branch of GetPeerEndpoint.
        /// </summary>
        private IPAddress PublicIPAddress = IPAddress.None;
        private IPAddress PrivateIPAddress = IPAddress.None;
        private IPAddress SubnetMask = IPAddress.None;

        /// <summary>
        /// Set once LoadNetworkInfo finishes; MyPeerInfo and TryConnecting wait on it without a
        /// timeout.
        /// </summary>
        private ManualResetEvent LoadNetworkInfoEvent = new ManualResetEvent(false);

        private FragmentMessageHelper FragmentHelper;

        public bool IsListening { get; private set; }
        internal int ListenerPort { get; private set; }
        /// <summary>
        /// Blocks until network info is loaded, then advertises our public and private addresses,
        /// both paired with the single bound listener port, plus our encryption key.
        /// </summary>
        public PeerInfoMessage MyPeerInfo
        {
            get
            {
                if (!LoadNetworkInfoEvent.WaitOne())
                {
                    throw new ApplicationException("Failed to load network info");
                }

                return new PeerInfoMessage(
                    PublicIPAddress,
                    ListenerPort,
                    PrivateIPAddress,
                    ListenerPort,
                    SecretHelper.AESEncryption.GetEncryptionKey()
                );
            }
        }

        /// <summary>
        /// Accepts an endpoint only if its port equals either port of some peer and its address
        /// equals either address of that same peer. The two checks are independent, so the public
        /// port with the private address also passes. A null endpoint, None or Any as the address,
        /// or port 0 is rejected first, and the first matching peer is returned.
        /// </summary>
        private bool IsPacketAuthorized(IPEndPoint senderIpEndpoint, out Peer peer)
        {
            peer = null;

            if (senderIpEndpoint == null || IPAddress.None.Equals(senderIpEndpoint.Address) ||
                senderIpEndpoint.Port == 0 || IPAddress.Any.Equals(senderIpEndpoint.Address))
            {
                return false;
            }

            foreach (var kvp in Peers)
            {
                if (kvp.Value.Info.PrivatePort.Equals(senderIpEndpoint.Port) ||
                    kvp.Value.Info.PublicPort.Equals(senderIpEndpoint.Port))
                {

                    if (kvp.Value.Info.PublicIpAddress.Equals(senderIpEndpoint.Address) ||
                        kvp.Value.Info.PrivateIpAddress.Equals(senderIpEndpoint.Address))
                    {
                        peer = kvp.Value;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when either endpoint in the message already matches a known peer; TryConnecting
        /// uses this to refuse a peer whose endpoints are already registered under some ClientId.
        /// </summary>
        private bool IsPacketAuthorized(PeerInfoMessage peerInfoMessage)
        {
            return IsPacketAuthorized(
                          new IPEndPoint(peerInfoMessage.PrivateIpAddress, peerInfoMessage.PrivatePort),
                          out _) ||
                  IsPacketAuthorized(new IPEndPoint(peerInfoMessage.PublicIpAddress, peerInfoMessage.PublicPort),
                      out _);
        }

        /// <summary>
        /// Fills the address fields on a separate thread so the constructor does not wait for the
        /// public IP lookup, then releases LoadNetworkInfoEvent.
        /// </summary>
        private void LoadNetworkInfo()
        {
            new Thread(async () =>
            {
                PublicIPAddress = await UserClient.GetPublicIp();
                log(@"Public IP Address: " + PublicIPAddress);

                // Reset to None so the loop below can tell when both values have been found.
                PrivateIPAddress = IPAddress.None;
                SubnetMask = IPAddress.None;

                foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Stops at the first interface that produced an address; the inner break only
                    // leaves the address loop.
                    if (!PrivateIPAddress.Equals(IPAddress.None) && !SubnetMask.Equals(IPAddress.None))
                    {
                        break;
                    }

                    if (NetworkInterfaceType.Loopback.Equals(network.NetworkInterfaceType) ||
                        network.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    // Takes the first IPv4 unicast address of this interface together with its
                    // mask and skips IPv6; if no interface qualifies, both values stay None.
                    foreach (var unicastIPAddressInformation in network.GetIPProperties().UnicastAddresses)
                    {
                        if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            PrivateIPAddress = unicastIPAddressInformation.Address;
                            SubnetMask = unicastIPAddressInformation.IPv4Mask;
                            break;
                        }
                    }
                }

                log(@"Subnet mask: " + SubnetMask);
                log(@"Private IP Address: " + PrivateIPAddress);
                LoadNetworkInfoEvent.Set();

            }).Start();

        }

        /// <summary>
        /// Chooses where to send. It picks the peer's public endpoint when both public IPs are
        /// known and differ. Otherwise it picks the private endpoint when both private IPs are
        /// known and IsInSameSubnet holds with our mask, and else returns null. Example: two
        /// machines sharing one public IP fail the first test and are reached on their private
        /// addresses.
        /// </summary>
        private IPEndPoint GetPeerEndpoint(PeerInfoMessage peerInfoMessage)
        {
            if (!IPAddress.None.Equals(PublicIPAddress)
                && !IPAddress.None.Equals(peerInfoMessage.PublicIpAddress)
                && !peerInfoMessage.PublicIpAddress.Equals(PublicIPAddress))
            {
                return new IPEndPoint(peerInfoMessage.PublicIpAddress, peerInfoMessage.PublicPort);
            }

            if (!IPAddress.None.Equals(PrivateIPAddress)
                && !IPAddress.None.Equals(peerInfoMessage.PrivateIpAddress)
                && peerInfoMessage.PrivateIpAddress.IsInSameSubnet(PrivateIPAddress, SubnetMask))
            {
                return new IPEndPoint(
                    peerInfoMessage.PrivateIpAddress,
                    peerInfoMessage.PrivatePort);
            }

            return null;
        }

        /// <summary>
        /// Order matters: the collections and token source must exist before FragmentHelper and the
        /// threads use them, and the socket must be bound before ListenerPort is read and listening
        /// starts.
        /// </summary>
        public DirectConnection(Action<string> logger, Action<GenericMessage> processDirectMessage, Action<DirectConnectionEvent> connectionStatusChangedDel)
        {
            this.log = logger;
            this.OnDirectConnectionStatusChanged = connectionStatusChangedDel;
            this.ProcessDirectMessage = processDirectMessage;

            LoadNetworkInfo();

            // init people
            Peers = new ConcurrentDictionary<Guid, Peer>();

            // init message ack cache
            MessagesSha256ToBeAcknowledgedCache = new ConcurrentDictionary<string, KeyValuePair<Guid, DateTime>>();

            // start thread for direct listener
            log(string.Format("Start listening on direct connection at: {0}", DateTimeOffset.Now));

            // create cancellation token source
            ListenerCancellationTokenSource = new CancellationTokenSource();

            // create direct message fragmentHelper helper
            FragmentHelper = new FragmentMessageHelper(log,
                ProcessRawMessage,
                ref ListenerCancellationTokenSource);

            Listener = new UdpClient();
            Listener.Client.ExclusiveAddressUse = true;
            // Binding to port 0 lets the OS pick a free port, which is read back as ListenerPort
            // and advertised in MyPeerInfo.
            Listener.Client.Bind(new IPEndPoint(IPAddress.Any, 0)); //0 means any port
            ListenerPort = ((IPEndPoint) Listener.Client.LocalEndPoint).Port;

            IsListening = true;
            // Every thread here is a background thread, so none of them keeps the process alive.
            ListeningThread = new Thread(() => Listen()) {IsBackground = true, Name = "Direct listener thread"};
            ListeningThread.Start();

            KeepAliveThread = new Thread(async () => await KeepAliveAsync())
                {IsBackground = true, Priority = ThreadPriority.Normal, Name = "Keep direct connection alive thread"};
            KeepAliveThread.Start();

            HolePunchingThread = new Thread(async () => await HolePunchAsync())
                {IsBackground = true, Priority = ThreadPriority.Normal, Name = "Hole punching thread"};
            HolePunchingThread.Start();

            EvictPeerThread = new Thread(async () => await EvictPeer())
                {IsBackground = true, Name = "Evict peer thread"};
            EvictPeerThread.Start();

            MessagesSha256ToBeAcknowledgedCacheThread = new Thread(async () => await CleanMessagesSha256())
                {IsBackground = true, Name = "Clean messages SHA256"};
            MessagesSha256ToBeAcknowledgedCacheThread.Start();
        }

        /// <summary>
        /// Callback handed to FragmentHelper: it parses raw bytes into a message and forwards it to
        /// ProcessDirectMessage, and drops unparsable input silently.
        /// </summary>
        private void ProcessRawMessage(byte[] rawMessage)
        {
            if (GenericMessage.TryParseDirectMessage(rawMessage, out var genericMessage))
            {
                ProcessDirectMessage?.Invoke(genericMessage);
            }
        }

        /// <summary>
        /// Checks a peer's info and registers it. Success raises no event, since the hole-punch
        /// loop does the actual connecting and the listener raises Connected on the first matching
        /// ack. Each rejection raises an Aborted event with its reason and returns before the peer
        /// is added.
        /// </summary>
        public void TryConnecting(PeerInfoMessage peerInfoMessage)
        {
            log(string.Format("Try connecting to {0}", peerInfoMessage));

            // Waits for LoadNetworkInfo so that GetPeerEndpoint below sees our real addresses.
            if (!LoadNetworkInfoEvent.WaitOne())
            {
                log(string.Format("Failed to load network info"));
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent()
                {
                    PeerInfo = peerInfoMessage,
                    Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.FailedToLoadNetworkInfo
                });
                return;
            }

            if (!IsListening)
            {
                log(string.Format("Listener is not started"));
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent()
                {
                    PeerInfo = peerInfoMessage,
                    Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.ListenerNotStarted
                });
                return;
            }

            // Only the private address is required here; a public address of None just rules out
            // the public branch of GetPeerEndpoint.
            if (IPAddress.None.Equals(peerInfoMessage.PrivateIpAddress))
            {
                log(string.Format("Invalid ip address"));
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent()
                {
                    PeerInfo = peerInfoMessage,
                    Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.InvalidIpAddress
                });
                return;
            }

            if (peerInfoMessage.PrivatePort == 0 || peerInfoMessage.PublicPort == 0)
            {
                log(string.Format("Invalid port"));
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent()
                {
                    PeerInfo = peerInfoMessage,
                    Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.InvalidPort
                });
                return;
            }

            if (Guid.Empty.Equals(peerInfoMessage.ClientId))
            {
                log(string.Format("Invalid client ID"));
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent()
                {
                    PeerInfo = peerInfoMessage,
                    Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.InvalidClientId
                });
                return;
            }

            if (GetPeerEndpoint(peerInfoMessage) == null)
            {
                log(@"Cannot connect to the given IP addresses as they are not part of the same subnet");
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent()
                {
                    PeerInfo = peerInfoMessage,
                    Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.NotInTheSameSubnet
                });
                return;
            }

            // Rejects the peer if either of its endpoints already belongs to a known peer, or if
            // TryAdd finds the ClientId already present; otherwise the new Peer starts Connecting
            // with CreatedAt set to now.
            if (IsPacketAuthorized(peerInfoMessage) ||
                !Peers.TryAdd(peerInfoMessage.ClientId, new Peer() {Info = peerInfoMessage}))
            {
                log(string.Format("Client is already authorized"));
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent()
                {
                    PeerInfo = peerInfoMessage,
                    Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.AlreadyAdded
                });
                return;
            }

            log(string.Format("Try connecting to {0}", peerInfoMessage));

        }

        /// <summary>
        /// Every 5 s sends an encrypted KeepAliveMessage to each Connected peer that
        /// GetPeerEndpoint can reach. It records the plaintext hash first so the reply ack can
        /// refresh that peer's LastAck; without those acks the eviction loop times the peer out.
        /// Cancellation or any exception ends the loop for good.
        /// </summary>
        private async Task KeepAliveAsync()
        {
            try
            {
                while (!ListenerCancellationTokenSource.IsCancellationRequested)
                {
                    await Task.Delay(DelayInMsBetweenKeepAliveMessage, ListenerCancellationTokenSource.Token);

                    // Skips the round while neither of our addresses is known.
                    if (IPAddress.None.Equals(PublicIPAddress) && IPAddress.None.Equals(PrivateIPAddress))
                    {
                        continue;
                    }

                    // Where is evaluated lazily, so Any and the foreach each read Peers afresh.
                    var peersToSendTo = Peers.Where(kvp => PeerStatus.Connected.Equals(kvp.Value.Status));

                    if (!peersToSendTo.Any())
                    {
                        continue;
                    }

                    foreach (var peer in peersToSendTo)
                    {
                        var endpoint = GetPeerEndpoint(peer.Value.Info);
                        if (endpoint == null)
                        {
                            continue;
                        }

                        var message = new KeepAliveMessage();
                        var sha256 = SecretHelper.ComputeSha256Hash(message.GetRawMessage());
                        // TryAdd keeps the existing entry when the same hash is already pending.
                        MessagesSha256ToBeAcknowledgedCache.TryAdd(sha256,
                            new KeyValuePair<Guid, DateTime>(peer.Key, DateTime.UtcNow));
                        var encryptedMessage = new EncryptedMessage(message);

                        Listener.Client.SendTo(encryptedMessage.GetRawMessage(),
                            endpoint);
                    }

                }
            }
            catch (OperationCanceledException)
            {
                log(string.Format("Direct connection listener has been cancelled"));
            }
            catch (Exception error)
            {
                log(string.Format("An error occurred while sending keep alive message: {0}",  error.Message));
            }
        }

        /// <summary>
        /// Every 1 s probes each Connecting peer with an encrypted HolePunchMessage; the first
        /// matching ack seen by the listener turns the peer Connected. As in the keep-alive loop,
        /// any exception stops it.
        /// </summary>
        private async Task HolePunchAsync()
        {
            try
            {
                while (!ListenerCancellationTokenSource.IsCancellationRequested)
                {
                    await Task.Delay(DelayInMsBetweenHolePunch, ListenerCancellationTokenSource.Token);

                    // only send message if our ip address is not empty

                    if (IPAddress.None.Equals(PublicIPAddress) && IPAddress.None.Equals(PrivateIPAddress))
                    {
                        continue;
                    }

                    var connectingPeers = Peers.Where(kvp => PeerStatus.Connecting.Equals(kvp.Value.Status));

                    if (!connectingPeers.Any())
                    {
                        continue;
                    }

                    foreach (var peer in connectingPeers)
                    {
                        var endpoint = GetPeerEndpoint(peer.Value.Info);
                        if (endpoint == null)
                        {
                            continue;
                        }
                        var message = new HolePunchMessage();
                        var rawMessage = message.GetRawMessage();
                        var peerId = peer.Key;
                        // The hash is taken over the plaintext, which is what the receiver hashes
                        // after decrypting before it replies with an AckMessage.
                        var sha256 = SecretHelper.ComputeSha256Hash(rawMessage);
                        MessagesSha256ToBeAcknowledgedCache.TryAdd(sha256,
                            new KeyValuePair<Guid, DateTime>(peerId, DateTime.UtcNow));
                        var encryptedMessage = new EncryptedMessage(message);

                        Listener.Client.SendTo(encryptedMessage.GetRawMessage(),
                            endpoint);
                    }

                }
            }
            catch (OperationCanceledException)
            {
                log(string.Format("Direct connection listener has been cancelled"));
            }
            catch (Exception error)
            {
                log(string.Format("An error occurred while sending keep alive message: {0}", error.Message));
            }
        }

        /// <summary>
        /// Every 1 s collects the peers that have timed out, then handles them in a second pass so
        /// Peers is not changed while it is being enumerated.
        /// </summary>
        private async Task EvictPeer()
        {
            try
            {
                while (!ListenerCancellationTokenSource.IsCancellationRequested)
                {
                    await Task.Delay(DelayInMsBetweenEvictionCheck, ListenerCancellationTokenSource.Token);

                    var peersToBeEvicted = new List<Guid>();

                    foreach (var kvp in Peers)
                    {
                        var p = kvp.Value;
                        bool toBeRemoved;

                        if (PeerStatus.Connecting.Equals(p.Status))
                        {
                            // If a peer has never replied, just evict it based on its creation date
                            toBeRemoved = DateTime.UtcNow - p.CreatedAt > MaxTimeWithNoReplyBeforeEviction;
                        }
                        else
                        {
                            // if a peer has already replied, take into account the last ack
                            toBeRemoved = DateTime.UtcNow - p.LastAck > MaxTimeWithNoReplyBeforeEviction;
                        }

                        if (toBeRemoved)
                        {
                            peersToBeEvicted.Add(kvp.Key);
                        }

                    }

                    // With MaxConnectionAttempt at 3, the first timeout sets ConnectionAttempt to
                    // 1 and resets the peer to Connecting (logged as attempt 2), and the second
                    // sets it to 2 (logged as attempt 3). The third timeout reaches 3 and removes
                    // the peer with MaxRetryAttemptReached, so a peer gets three 10 s windows.
                    foreach (var peerId in peersToBeEvicted)
                    {
                        if (Peers.TryGetValue(peerId, out var expiredPeer))
                        {
                            expiredPeer.ConnectionAttempt++;

                            if (Peers[peerId].ConnectionAttempt < Peer.MaxConnectionAttempt)
                            {
                                log(string.Format("Peer {0} disconnected - retry connecting [attempt {1}]", peerId,
                                    expiredPeer.ConnectionAttempt + 1));
                                expiredPeer.Status = PeerStatus.Connecting;
                                // Resetting CreatedAt restarts the 10 s window, because Connecting
                                // peers are timed from CreatedAt rather than LastAck.
                                expiredPeer.CreatedAt = DateTime.UtcNow; // reset creation date

                                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent()
                                {
                                    PeerInfo = expiredPeer.Info,
                                    Status = DirectConnectionStatus.Reconnecting,
                                    Reason = DirectConnectionStatusChangeReason.Timeout
                                });
                            }
                            else
                            {
                                log(string.Format(
                                    "Peer {0} disconnected and max connection attempt reached - aborting new connection attempt",
                                    peerId));

                                // The Aborted event fires only when this TryRemove call actually
                                // removed the peer.
                                if (Peers.TryRemove(peerId, out expiredPeer))
                                {
                                    OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent()
                                    {
                                        PeerInfo = expiredPeer.Info,
                                        Status = DirectConnectionStatus.Aborted,
                                        Reason = DirectConnectionStatusChangeReason.MaxRetryAttemptReached
                                    });
                                }
                            }
                        }

                    }

                }
            }
            catch (OperationCanceledException)
            {
                log(string.Format("Direct connection listener has been cancelled"));
            }
            catch (Exception error)
            {
                log(string.Format("An error occurred while evicting peers: {0}", error.Message));
            }
        }

        /// <summary>
        /// Each second drops ack-cache entries sent more than MaxTimeWaitingForAck ago. Example: an
        /// entry sent at time t is removed by the first sweep after t + 10 s.
        /// </summary>
        private async Task CleanMessagesSha256()
        {
            try
            {
                while (!ListenerCancellationTokenSource.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ListenerCancellationTokenSource.Token);

                    var keysToBeRemoved = new List<string>();
                    var now = DateTime.UtcNow;
                    foreach (var kvp in MessagesSha256ToBeAcknowledgedCache)
                    {
                        if (kvp.Value.Value.Add(MaxTimeWaitingForAck) < now)
                        {
                            keysToBeRemoved.Add(kvp.Key);
                        }
                    }

                    foreach (var key in keysToBeRemoved)
                    {
                        MessagesSha256ToBeAcknowledgedCache.TryRemove(key, out _);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                log(string.Format("Direct connection listener has been cancelled"));
            }
            catch (Exception error)
            {
                log(string.Format("An error occurred while cleaning messages SHA256: {0}", error.Message));
            }

        }

        /// <summary>
        /// Sends a message to every Connected peer, each on its own thread-pool work item, and
        /// sends nothing when no peer is Connected. These sends are not hashed into the ack cache,
        /// so no ack is tracked for them.
        /// </summary>
        public void SendToPeer(GenericMessage message)
        {
            var activePeers = Peers.Where(kvp => PeerStatus.Connected.Equals(kvp.Value.Status));

            if (!activePeers.Any())
            {
                return;
            }

            List<GenericMessage> messagesToSend;

            // Only screen frames longer than FragmentMessage.MaxDataLength are split; every other
            // message, whatever its size, goes out as one datagram.
            if (message is ScreenFrameMessage screenFrameMessage && screenFrameMessage.FrameLength > FragmentMessage.MaxDataLength)
            {
                messagesToSend = message.SplitMessage();
            }
            else
            {
                messagesToSend = new List<GenericMessage>(1) {message};
            }

            foreach (var kvp in activePeers)
            {
                // The peer's info is passed as the work-item state, so each item works on its own
                // peer; a failure is logged and affects only that peer.
                ThreadPool.QueueUserWorkItem((state) =>
                {
                    var peer = (PeerInfoMessage) state;
                    try
                    {
                        var endpoint = GetPeerEndpoint(peer);
                        if (endpoint == null)
                        {
                            return;
                        }

                        foreach (var msg in messagesToSend)
                        {
                            var encryptedMessage = new EncryptedMessage(msg);

                            Listener.Client.SendTo(encryptedMessage.GetRawMessage(), endpoint);
                        }
                    }
                    catch (Exception error)
                    {
                        log(string.Format("Cannot send message to peer {0}: {1}", peer.ClientId, error.Message));
                    }

                }, kvp.Value.Info);
            }
        }

        /// <summary>
        /// Blocking receive loop on the listener thread. Each datagram is copied out of the shared
        /// receive buffer, because the next ReceiveFrom overwrites it, and is then checked and
        /// dispatched on the thread pool so handling does not stall receiving. The loop ends when
        /// IsListening clears, the token is cancelled, or the socket throws, as it does after
        /// Disconnect closes it.
        /// </summary>
        private void Listen()
        {
            try
            {
                // The buffer is sized to the socket's receive buffer and reused for every
                // datagram.
                var rawMessage = new byte[Listener.Client.ReceiveBufferSize];
                EndPoint senderEndPoint = new IPEndPoint(IPAddress.Any, 0);

                while (IsListening && !ListenerCancellationTokenSource.IsCancellationRequested)
                {
                    var bytesReceived = Listener.Client.ReceiveFrom(rawMessage, ref senderEndPoint);
                    if (bytesReceived < GenericMessage.CommonHeaderLength)
                    {
                        continue; // closing the listener ends the wait with an empty read
                    }

                    var bytes = new byte[bytesReceived];
                    Buffer.BlockCopy(rawMessage, 0, bytes, 0, bytesReceived);
                    var senderIpEndpoint = (IPEndPoint) senderEndPoint;
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        var pair = (KeyValuePair<IPEndPoint, byte[]>) state;
                        var ipEndpoint = pair.Key;
                        var buffer = pair.Value;
                        // Drops packets whose endpoint matches no known peer; the matched peer
                        // supplies the decryption key.
                        if (!IsPacketAuthorized(ipEndpoint, out var peer))
                        {
                            log(string.Format("Message received from an unauthorized IP Address {0}",
                                senderIpEndpoint.Address));
                            return;
                        }

                        if (!GenericMessage.TryParseDirectMessage(buffer, out var message))
                        {
                            log(string.Format("Failed to parse message."));
                            return;
                        }

                        // Only encrypted envelopes are accepted; anything sent in plain form is
                        // dropped.
                        if (!MessageType.Encrypted.Equals(message.Type) || !(message is EncryptedMessage encryptedMessage))
                        {
                            log(string.Format("Unencrypted message received from {0}", senderIpEndpoint.Address));
                            return;
                        }

                        // get signing key from current peer info
                        if (!encryptedMessage.TryDecryptMessage(peer.Info.EncryptionKey,
                            out var decryptedMessage))
                        {
                            log(string.Format("Cannot decrypt message"));
                            return;
                        }

                        message = decryptedMessage;

                        switch (message)
                        {
                            // Fragments are queued into FragmentHelper, which was given
                            // ProcessRawMessage as its callback.
                            case FragmentMessage m:
                            {
                                FragmentHelper.FragmentMessages.TryAdd(m);
                                break;
                            }
                            // An ack carries the hash of a message we sent, and the cache maps
                            // that hash back to the peer id. The cache entry stays until the
                            // cleanup sweep removes it.
                            case AckMessage ackMessage:
                            {
                                if (!MessagesSha256ToBeAcknowledgedCache.TryGetValue(ackMessage.Sha256,
                                    out var peerIdAndSentTime))
                                {
                                    log(string.Format("Unknown ack message received"));
                                    return;
                                }

                                var peerId = peerIdAndSentTime.Key;

                                if (!Peers.ContainsKey(peerId))
                                {
                                    log(string.Format("Message received from an unknown peer [id: {0}]", peerId));
                                    return;
                                }

                                var messagePeer = Peers[peerId];

                                // Each time we receive an AckMessage, update the peer attributes to reflect events that took place in the meantime
                                messagePeer.LastAck = DateTime.UtcNow;

                                // Only the first ack after Connecting raises Connected; later acks
                                // just refresh LastAck.
                                if (PeerStatus.Connecting.Equals(messagePeer.Status))
                                {
                                    messagePeer.Status = PeerStatus.Connected;
                                    OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent()
                                    {
                                        PeerInfo = messagePeer.Info,
                                        Status = DirectConnectionStatus.Connected
                                    });
                                }

                                break;
                            }
                            case HolePunchMessage _:
                            case KeepAliveMessage _:
                            {
                                // Stricter than IsPacketAuthorized, because the sender's port must
                                // equal the peer's PublicPort. With no match, FirstOrDefault
                                // returns a default pair whose Key is Guid.Empty, and no ack is
                                // sent.
                                var peerPair = Peers.FirstOrDefault(kvp =>
                                    (kvp.Value.Info.PublicIpAddress.Equals(senderIpEndpoint.Address) ||
                                     kvp.Value.Info.PrivateIpAddress.Equals(senderIpEndpoint.Address)) &&
                                    kvp.Value.Info.PublicPort.Equals(senderIpEndpoint.Port));
                                if (!Guid.Empty.Equals(peerPair.Key))
                                {
                                    // Answer with an acknowledge
                                    var packetSha256 = SecretHelper.ComputeSha256Hash(message.GetRawMessage());
                                    // The ack carries the hash of the decrypted message, which
                                    // matches the key the sender stored before encrypting.
                                    var ack = new AckMessage(packetSha256);
                                    var encryptedAck = new EncryptedMessage(ack);

                                    Listener.Client.SendTo(encryptedAck.GetRawMessage(),
                                        senderIpEndpoint);
                                }

                                break;
                            }
                            // Every other decrypted message goes to the owner's callback.
                            default:
                            {
                                ProcessDirectMessage?.Invoke(message);
                                break;
                            }
                        }
                    }, new KeyValuePair<IPEndPoint, byte[]>(senderIpEndpoint, bytes));
                }

                // Reached when the loop exits normally because IsListening cleared or cancellation
                // was requested.
                log(@"Direct connection listener has been requested to stop - stopping new connection");
            }
            catch (OperationCanceledException)
            {
                log(string.Format("Direct connection listener has been cancelled"));
            }
            catch (Exception error)
            {
                log(string.Format("An error occurred while listening on direct connections: {0}", error.Message));
            }
        }

        /// <summary>
        /// Shuts down in order: clear the flag and cancel the token so the loops stop, close the
        /// socket to unblock ReceiveFrom, then wait up to 1 s for each joined thread and stop
        /// FragmentHelper. No status events are raised for the peers still held.
        /// </summary>
        public void Disconnect()
        {
            IsListening = false;
            ListenerCancellationTokenSource.Cancel();

            Listener?.Close();

            KeepAliveThread?.Join(1000);
            ListeningThread?.Join(1000);

            FragmentHelper?.Stop();

            EvictPeerThread?.Join(1000);
            MessagesSha256ToBeAcknowledgedCacheThread?.Join(1000);

        }
    }
}
