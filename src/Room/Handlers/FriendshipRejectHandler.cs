/*
 * Declines a pending friend offer by removing the offering account's negative entry from the
 * caller's Friends list and saving the caller. The offering account is not notified and no reply
 * is sent.
 */
using WindCompany.Network;

namespace Room.Handlers
{
    public class FriendshipRejectHandler : MessageHandler
    {
        long accountID, friendID;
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
            var user = UsersDatabase.FindUser(accountID);

            // If there is no such pending offer, nothing is changed or saved.
            if (user != null && user.Friends.Contains(-friendID))
            {
                user.Friends.Remove(-friendID);
                UsersDatabase.UpdateUser(user);
            }
        }
    }
}
