/*
 * Runs the server's message loop: Awake subscribes to WindNetwork's receive and disconnect events
 * and starts listening on the serialized port, and Update calls WindNetwork.Update every frame.
 * OnReceived reads the first byte as the message type and hands the rest to a new handler object,
 * which can write a reply into the single shared send datagram. Two static maps tie connections to
 * logged-in account IDs, and account IDs to the connection and server name that should hear about
 * them. Logined fills both maps and OnDisconnected clears them. Request runs an HTTP GET as a
 * coroutine on the instance and passes the body text to a callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Room.Handlers;
using UnityEngine;
using UnityEngine.Networking;
using WindCompany.Network;

public class Network : MonoBehaviour
{
    public const int Version = 1;

    public static HashSet<long> CheckedConnections = new HashSet<long>();
    public static Dictionary<long, long> OnlineUsers = new Dictionary<long, long>();
    public static Dictionary<long, (long id, string server)> Listeners = new Dictionary<long, (long id, string server)>();

    static Network instance;
    /// <summary>
    /// One 8192-byte buffer serves every outgoing message: a sender calls Reset, writes, then
    /// sends, so each message must be sent before the next one is built.
    /// </summary>
    static Datagram sendDatagram = new Datagram(8192);

    [SerializeField] private int port = 7777;

    private void Awake()
    {
        instance = this;
        WindNetwork.Received += OnReceived;
        WindNetwork.Disconnected += OnDisconnected;
        WindNetwork.Start(port);
    }

    private void Update()
    {
        WindNetwork.Update();
    }

    private static void OnReceived(long connection, Datagram receiveDatagram, int length)
    {
        byte type = 0;
        // A message without even a type byte is dropped; length is passed by reference and is then
        // what the handler receives.
        if (!receiveDatagram.Read(ref type, ref length))
            return;

        MessageHandler handler = (ReceiveMessageType)type switch
        {
            ReceiveMessageType.Login => new LoginHandler(),
            ReceiveMessageType.GetFreeCoin => new GetFreeCoinHandler(),
            ReceiveMessageType.GetFriendInfo => new GetFriendInfoHandler(),
            ReceiveMessageType.FriendshipOffer => new FriendshipOfferHandler(),
            ReceiveMessageType.FriendshipAccept => new FriendshipAcceptHandler(),
            ReceiveMessageType.FriendshipReject => new FriendshipRejectHandler(),
            ReceiveMessageType.UpdateUser => new UpdateUserHandler(),
            ReceiveMessageType.GetUserInfo => new GetUserInfoHandler(),
            ReceiveMessageType.RemoveFriend => new RemoveFriendHandler(),
            ReceiveMessageType.GetLeaderboard => new GetLeaderboardHandler(),
            ReceiveMessageType.CheckVersion => new CheckVersionHandler(),
            ReceiveMessageType.ChangeServer => new ChangeServerHandler(),
            ReceiveMessageType.SendFeedback => new SendFeedbackHandler(),
            ReceiveMessageType.FindUserByName => new FindUserByNameHandler(),
            _ => null
        };

        // Unknown type bytes map to null, so such messages are ignored and get no reply.
        handler?.HandleMessage(receiveDatagram, length, sendDatagram, connection);
    }

    private static void OnDisconnected(long connection)
    {
        CheckedConnections.Remove(connection);
        // The listener entry is removed only if it still points at this connection, so a newer
        // login of the same account through another connection keeps its entry.
        if (OnlineUsers.Remove(connection, out long accountID)
            && Listeners.TryGetValue(accountID, out var listener) && listener.id == connection)
            Listeners.Remove(accountID);
    }

    public static void Logined(UserData user, long connection)
    {
        OnlineUsers[connection] = user.ID;
        // The server name starts empty; from now on SendUpdateUser finds this connection for the
        // user.
        Listeners[user.ID] = (connection, "");
    }

    public static void SendReliable(long id)
    {
        WindNetwork.Send(id, sendDatagram);
    }

    public static void SendReliableFragmented(long id)
    {
        SendReliable(id);
    }

    public static void SendUpdateUser(UserData user)
    {
        if (Listeners.TryGetValue(user.ID, out var listener))
        {
            sendDatagram.Reset().Write((byte)SendMessageType.UpdateUser).Write(user.Serialize());
            SendReliable(listener.id);
        }
    }

    public static void Request(string uri, Action<string> callback)
    {
        instance.StartCoroutine(request());

        IEnumerator request()
        {
            var webRequest = UnityWebRequest.Get(uri);
            yield return webRequest.SendWebRequest();
            // The body text is passed on whether or not the request succeeded.
            callback(webRequest.downloadHandler.text);
        }
    }
}
