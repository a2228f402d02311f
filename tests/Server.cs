using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using WindCompany.Network;
using Xunit;

// The scene as the program loads it, in a temporary working folder; the tests run its frames on their own thread.
// The tests share its static state (UsersDatabase, Network), so they run in one collection, one at a time.
[CollectionDefinition("Server")]
public class Server : ICollectionFixture<Server>
{
    public Server()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Program.LoadScene();
        PlayerLoop.RunFrame();
    }

    public static void RunFrames(int milliseconds)
    {
        for (Stopwatch clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < milliseconds; Thread.Sleep(1))
            PlayerLoop.RunFrame();
    }
}

// A client on loopback that speaks the wire format: an int length and then the message.
public class Client : IDisposable
{
    readonly TcpClient tcp = new TcpClient("127.0.0.1", 7777);

    public Client Send(ReceiveMessageType type, Action<Datagram> write = null)
    {
        Datagram datagram = new Datagram(1024).Write((byte)type);
        write?.Invoke(datagram);
        tcp.GetStream().Write(BitConverter.GetBytes(datagram.index));
        tcp.GetStream().Write(datagram.buffer, 0, datagram.index);
        return this;
    }

    public BinaryReader Expect(SendMessageType type)
    {
        for (Stopwatch clock = Stopwatch.StartNew(); tcp.Available < 4; Thread.Sleep(1))
        {
            Assert.True(clock.ElapsedMilliseconds < 10000, "no answer to " + type);
            PlayerLoop.RunFrame();
        }
        BinaryReader stream = new BinaryReader(tcp.GetStream());
        BinaryReader reader = new BinaryReader(new MemoryStream(stream.ReadBytes(stream.ReadInt32())));
        Assert.Equal(type, (SendMessageType)reader.ReadByte());
        return reader;
    }

    // Answers come in the order the messages were sent, so the next answer being CheckVersion's means the
    // messages before it were handled and answered nothing.
    public Client ExpectNoAnswer()
    {
        Send(ReceiveMessageType.CheckVersion, d => d.Write(Network.Version));
        Assert.True(Expect(SendMessageType.CheckVersion).ReadBoolean());
        return this;
    }

    public static Client Guest(out UserData user)
    {
        Client client = new Client().ExpectNoAnswer();
        client.Send(ReceiveMessageType.Login, d => d.Write((byte)ProviderType.Guest));
        user = client.Expect(SendMessageType.Logined).User();
        return client;
    }

    public static Client Registered(string nickname, out UserData user)
    {
        Client client = Guest(out _);
        client.Send(ReceiveMessageType.Login, d => d.Write((byte)ProviderType.Register).Write(nickname).Write(nickname.ToLower()).Write("secret"));
        user = client.Expect(SendMessageType.Logined).User();
        return client;
    }

    public void Dispose()
    {
        tcp.Dispose();
    }
}

public static class Wire
{
    public static string Text(this BinaryReader reader)
    {
        return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
    }

    public static UserData User(this BinaryReader reader)
    {
        return UserData.Deserialize(reader.ReadBytes(reader.ReadInt32()));
    }
}
