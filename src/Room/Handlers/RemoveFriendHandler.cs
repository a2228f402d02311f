/*
 * Removes a mutual friendship. It reads the friend's ID and requires a checked, logged-in
 * connection. Then, only if each user lists the other, it deletes both entries, saves both users
 * and notifies both sides.
 */
using WindCompany.Network;

namespace Room.Handlers
{
    public class RemoveFriendHandler : MessageHandler
    {
        private long accountID;
        private long friendID;

        public override bool ReadMessage(Datagram receiveDatagram, int receivedLength)
        {
            if (!receiveDatagram.Read(ref friendID, ref receivedLength))
                return false;

            if (!Network.CheckedConnections.Contains(senderID))
                return false;

            if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                return false;

            return true;
        }

        public override void ExecuteMessage(Datagram sendDatagram)
        {
            UserData account = UsersDatabase.FindUser(accountID);
            UserData friend = UsersDatabase.FindUser(friendID);

            if (account != null && friend != null)
            {
                // One-sided entries are left as they are, and no reply is sent.
                if (account.Friends.Contains(friendID) && friend.Friends.Contains(accountID))
                {
                    account.Friends.Remove(friendID);
                    friend.Friends.Remove(accountID);

                    UsersDatabase.UpdateUser(account);
                    UsersDatabase.UpdateUser(friend);

                    // The friend is told only if present in Listeners. Its message carries the
                    // remover's accountID while the sender's carries friendID, so if user 5
                    // removes user 9, user 9 receives 5 and user 5 receives 9.
                    if (Network.Listeners.TryGetValue(friendID, out var friendListener))
                    {
                        sendDatagram.Reset().Write((byte)SendMessageType.RemoveFriend).Write(accountID);
                        Network.SendReliable(friendListener.id);
                    }

                    sendDatagram.Reset().Write((byte)SendMessageType.RemoveFriend).Write(friendID);
                    Network.SendReliable(senderID);
                }
            }
        }
    }
}
