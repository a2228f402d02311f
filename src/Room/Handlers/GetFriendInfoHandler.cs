/*
 * Replies to the sender with a short profile of any user ID: the ID, nickname and level, an online
 * flag with the server name from Network.Listeners, and the country code as a byte. An unknown ID
 * gets no reply.
 */
using System;
using WindCompany.Network;

namespace Room.Handlers
{
    public class GetFriendInfoHandler : MessageHandler
    {
        long accountID, userID;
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
                sendDatagram
                    .Reset()
                    .Write((byte)SendMessageType.GetFriendInfo)
                    .Write(user.ID)
                    .Write(user.Nickname)
                    .Write(user.Level);

                // With no Listeners entry, false and an empty string are written in its place. The
                // reply therefore keeps the same fields in the same order whether the user is
                // online or not.
                if (Network.Listeners.TryGetValue(user.ID, out var tuple))
                    sendDatagram
                        .Write(true)
                        .Write(tuple.server);
                else sendDatagram.Write(false).Write("");
                sendDatagram.Write((byte)user.CountryCode);
                Network.SendReliable(senderID);
            }
        }
    }
}
