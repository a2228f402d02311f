/*
 * Records which server a version-checked, signed-in sender is on. ReadMessage reads the server
 * name and resolves the sender's account, and ExecuteMessage stores the sender's connection and
 * that server in Network.Listeners.
 */
using WindCompany.Network;

namespace Room.Handlers
{
    public class ChangeServerHandler : MessageHandler
    {
        long accountID;
        string server;
        public override bool ReadMessage(Datagram receiveDatagram, int receivedLength)
        {
            if (!receiveDatagram.Read(ref server, ref receivedLength))
                return false;
            if (!Network.CheckedConnections.Contains(senderID))
                return false;
            if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                return false;

            return true;
        }

        public override void ExecuteMessage(Datagram sendDatagram)
        {
            // The indexer adds or replaces, so a later message for the same account overwrites the
            // earlier connection and server.
            Network.Listeners[accountID] = (senderID, server);
        }
    }
}
