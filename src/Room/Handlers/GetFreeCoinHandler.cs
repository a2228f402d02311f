/*
 * Grants the sender 10 coins at most once per cooldown, saves the user and replies with the
 * updated serialized record. When the cooldown has not passed, or the user is not found, nothing
 * is sent.
 */
using System;
using WindCompany.Network;

namespace Room.Handlers
{
    public class GetFreeCoinHandler : MessageHandler
    {
        long accountID;
        public override bool ReadMessage(Datagram receiveDatagram, int receivedLength)
        {
            if (!Network.CheckedConnections.Contains(senderID))
                return false;
            if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                return false;

            return true;
        }

        public override void ExecuteMessage(Datagram sendDatagram)
        {
            var user = UsersDatabase.FindUser(accountID);
            if (user != null)
                if ((int)(DateTime.Now - user.LastGetFreeCoinTime).TotalMinutes > 60)
                {
                    user.LastGetFreeCoinTime = DateTime.Now;
                    user.Coin += 10;

                    UsersDatabase.UpdateUser(user);
                    sendDatagram
                        .Reset()
                        .Write((byte)SendMessageType.GetFreeCoin)
                        .Write(user.Serialize());
                    Network.SendReliable(senderID);
                }
        }
    }
}
