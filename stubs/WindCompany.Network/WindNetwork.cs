// Replaces the network library: a server over TCP. Each message, both ways, is an int length (little-endian)
// and then the datagram's bytes [0, index). TCP is reliable, so every send sends the whole message.
// Messages and disconnects are queued by the connections' threads and handed over by Update on the caller's thread.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WindCompany.Network
{
    public static class WindNetwork
    {
        public static event Action<long, Datagram, int> Received;
        public static event Action<long> Disconnected;

        static readonly ConcurrentDictionary<long, TcpClient> connections = new ConcurrentDictionary<long, TcpClient>();
        static readonly ConcurrentQueue<(long id, byte[] message)> events = new ConcurrentQueue<(long id, byte[] message)>();
        static long lastID;

        public static void Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    long id = Interlocked.Increment(ref lastID);
                    connections[id] = client;
                    new Thread(() => Listen(id, client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static void Listen(long id, TcpClient client)
        {
            try
            {
                BinaryReader reader = new BinaryReader(client.GetStream());
                while (true)
                {
                    int length = reader.ReadInt32();
                    byte[] message = reader.ReadBytes(length);
                    if (message.Length < length)
                        break;
                    events.Enqueue((id, message));
                }
            }
            catch (Exception) { } // the connection is closed or broken
            connections.TryRemove(id, out _);
            client.Close();
            events.Enqueue((id, null));
        }

        public static void Update()
        {
            while (events.TryDequeue(out var e))
            {
                if (e.message == null)
                    Disconnected?.Invoke(e.id);
                else
                    Received?.Invoke(e.id, new Datagram(e.message), e.message.Length);
            }
        }

        public static void Send(long id, Datagram datagram)
        {
            if (!connections.TryGetValue(id, out TcpClient client))
                return;

            byte[] frame = new byte[4 + datagram.index];
            BitConverter.GetBytes(datagram.index).CopyTo(frame, 0);
            Array.Copy(datagram.buffer, 0, frame, 4, datagram.index);
            try
            {
                client.GetStream().Write(frame, 0, frame.Length);
            }
            catch (Exception) { } // the connection is closing: its thread reports the disconnect
        }

        public static string GetIPAddress(long id)
        {
            return ((IPEndPoint)connections[id].Client.RemoteEndPoint).Address.ToString();
        }
    }
}
