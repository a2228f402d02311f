/*
 * Replies with the full serialized record of any user ID. The record is preceded by whether the
 * user has a Network.Listeners entry and that entry's server name. An unknown ID gets no reply.
 */
using WindCompany.Network;

namespace Room.Handlers
{
    public class GetUserInfoHandler : MessageHandler
    {
        long userID;
        long accountID;
        public override bool ReadMessage(Datagram receiveDatagram, int receivedLength)
        {
            if (!receiveDatagram.Read(ref userID, ref receivedLength))
                return false;
            if (!Network.CheckedConnections.Contains(senderID))
                return false;
            if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                return false;

            return true;
        }

        public override void ExecuteMessage(Datagram sendDatagram)
        {
            var user = UsersDatabase.FindUser(userID);
            if (user != null)
            {
                // Login and Password are cleared before serialization so they are not included in
                // the reply.
                user.Login = "";
                user.Password = "";

                bool online = false;
                string server = "";
                // Without a Listeners entry, the reply carries false and an empty server string.
                if (Network.Listeners.TryGetValue(userID, out var tuple))
                {
                    online = true;
                    server = tuple.server;
                }

                sendDatagram
                    .Reset()
                    .Write((byte)SendMessageType.GetUserInfo)
                    .Write(online)
                    .Write(server)
                    .Write(user.Serialize());
                Network.SendReliable(senderID);
            }
        }
    }
}
