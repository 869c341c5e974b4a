/*
 * Stands in for the relay server that NetworkManager connects to: a small TLS relay on 127.0.0.1.
 * The first message of a connection is a SharerConnectionMessage or a ViewerConnectionMessage;
 * it puts the client in the room of its RoomId. A room has one sharer (a second one gets
 * CannotConnectMessage SharerAlreadyExist) and unique usernames (a taken one gets
 * GetRoomUsernamesMessage UsernameAlreadyUsed); a refused client stays connected in no room.
 * The room's others get a chat line from user RELAY saying "<name> JOINED" or "<name> LEFT".
 * A GetRoomUsernamesMessage UpdateRoomUserList is answered with the room's usernames; every
 * other message goes from the sharer to its viewers and from a viewer to the sharer. Viewers get
 * SharerHasLeftMessage when the sharer goes; the sharer gets NoViewerLeftRelayMessage when its
 * last viewer goes. It grants no licence state.
 *
 * Usage: dotnet Relay.dll <port> <certificate.pem> <key.pem>
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Common.Client;
using Common.Client.Messages;

namespace Relay
{
    class Client
    {
        public SslStream Stream;
        public string Username;
        public bool IsSharer;
        public Room Room;

        public void Send(byte[] raw)
        {
            lock (this)
            {
                try
                {
                    Stream.Write(raw);
                    Stream.Flush();
                }
                catch (Exception)
                {
                    // the client's own thread sees the connection go
                }
            }
        }
    }

    class Room
    {
        public Client Sharer;
        public List<Client> Viewers = new List<Client>();

        public IEnumerable<Client> Members
        {
            get { return Sharer == null ? Viewers : new[] { Sharer }.Concat(Viewers); }
        }
    }

    static class Program
    {
        private static readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Relay <port> <certificate.pem> <key.pem>");
                return 2;
            }
            var certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Relay listening on 127.0.0.1:" + args[0]);

            while (true)
            {
                var tcpClient = listener.AcceptTcpClient();
                try
                {
                    // The first message is handled here, so that clients join in the order they connect
                    var stream = new SslStream(tcpClient.GetStream(), false);
                    stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var client = new Client { Stream = stream };
                    Join(client);
                    new Thread(() => Serve(tcpClient, client)) { IsBackground = true }.Start();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Connection refused: " + e.Message);
                    tcpClient.Close();
                }
            }
        }

        private static void Join(Client client)
        {
            int bytesRead;
            var raw = GenericMessage.Read(client.Stream, out bytesRead, null);
            GenericMessage message;
            if (bytesRead < GenericMessage.CommonHeaderLength || !GenericMessage.TryParse(raw, client.Stream, bytesRead, out message))
            {
                throw new Exception("no connection message");
            }
            string roomId;
            if (message is SharerConnectionMessage sharer)
            {
                roomId = sharer.RoomId;
                client.Username = sharer.Username;
                client.IsSharer = true;
            }
            else if (message is ViewerConnectionMessage viewer)
            {
                roomId = viewer.RoomId;
                client.Username = viewer.Username;
            }
            else
            {
                throw new Exception("first message is " + message.Type);
            }

            lock (rooms)
            {
                Room room;
                if (!rooms.TryGetValue(roomId, out room))
                {
                    room = new Room();
                    rooms[roomId] = room;
                }
                if (client.IsSharer && room.Sharer != null)
                {
                    client.Send(new CannotConnectMessage(CannotConnectReason.SharerAlreadyExist).GetRawMessage());
                    return;
                }
                if (room.Members.Any(m => m.Username == client.Username))
                {
                    client.Send(new GetRoomUsernamesMessage(GetRoomUsernamesReason.UsernameAlreadyUsed).GetRawMessage());
                    return;
                }
                var joined = new ChatMessage("RELAY", client.Username + " JOINED").GetRawMessage();
                foreach (var member in room.Members)
                {
                    member.Send(joined);
                }
                if (client.IsSharer)
                {
                    room.Sharer = client;
                }
                else
                {
                    room.Viewers.Add(client);
                }
                client.Room = room;
                Console.WriteLine(client.Username + " joined room " + roomId);
            }
        }

        private static void Serve(TcpClient tcpClient, Client client)
        {
            try
            {
                while (true)
                {
                    int bytesRead;
                    var raw = GenericMessage.Read(client.Stream, out bytesRead, null);
                    if (bytesRead < GenericMessage.CommonHeaderLength)
                    {
                        break;
                    }
                    if (client.Room == null)
                    {
                        continue;
                    }
                    lock (rooms)
                    {
                        if (GenericMessage.ParseMessageType(raw) == MessageType.GetRoomUsernames
                            && GetRoomUsernamesMessage.GetMessage(raw) is GetRoomUsernamesMessage request
                            && request.Reason == GetRoomUsernamesReason.UpdateRoomUserList)
                        {
                            var usernames = client.Room.Members.Select(m => m.Username).ToList();
                            client.Send(new GetRoomUsernamesMessage(GetRoomUsernamesReason.UpdateRoomUserList, usernames).GetRawMessage());
                        }
                        else if (client.IsSharer)
                        {
                            foreach (var viewer in client.Room.Viewers)
                            {
                                viewer.Send(raw);
                            }
                        }
                        else if (client.Room.Sharer != null)
                        {
                            client.Room.Sharer.Send(raw);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(client.Username + ": " + e.Message);
            }
            Leave(client);
            tcpClient.Close();
        }

        private static void Leave(Client client)
        {
            lock (rooms)
            {
                var room = client.Room;
                if (room == null)
                {
                    return;
                }
                if (client.IsSharer)
                {
                    room.Sharer = null;
                }
                else
                {
                    room.Viewers.Remove(client);
                }
                var left = new ChatMessage("RELAY", client.Username + " LEFT").GetRawMessage();
                foreach (var member in room.Members)
                {
                    member.Send(left);
                }
                if (client.IsSharer)
                {
                    foreach (var viewer in room.Viewers)
                    {
                        viewer.Send(new SharerHasLeftMessage().GetRawMessage());
                    }
                }
                else if (room.Viewers.Count == 0 && room.Sharer != null)
                {
                    room.Sharer.Send(new NoViewerLeftRelayMessage().GetRawMessage());
                }
                if (room.Sharer == null && room.Viewers.Count == 0)
                {
                    rooms.Remove(rooms.First(r => r.Value == room).Key);
                }
                Console.WriteLine(client.Username + " left");
            }
        }
    }
}
