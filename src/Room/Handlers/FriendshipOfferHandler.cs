/*
 * Records a friend offer from the sender to another account by adding the sender's ID, negated, to
 * the target's Friends list. FriendshipAcceptHandler and FriendshipRejectHandler later look for
 * that negative entry. The target is notified if it has a Listeners entry, and only the target's
 * record is saved.
 */
using System;
using WindCompany.Network;

namespace Room.Handlers
{
    public class FriendshipOfferHandler : MessageHandler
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
            var friend = UsersDatabase.FindUser(friendID);

            // Pending entries count toward MaxFriendsCount on both sides. An offer to oneself, to
            // an existing friend, or one already pending is dropped without a reply.
            if (user != null && friend != null
                && user.Friends.Count < UserData.MaxFriendsCount
                && friend.Friends.Count < UserData.MaxFriendsCount
                && accountID != friendID
                && !user.Friends.Contains(friendID)
                && !friend.Friends.Contains(-accountID))
            {
                friend.Friends.Add(-accountID);

                if (Network.Listeners.TryGetValue(friendID, out var tuple))
                {
                    sendDatagram
                        .Reset()
                        .Write((byte)SendMessageType.FriendshipOffer)
                        .Write(accountID);
                    Network.SendReliable(tuple.id);
                }

                UsersDatabase.UpdateUser(friend);
            }
        }
    }
}
