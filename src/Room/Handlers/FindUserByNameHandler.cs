/*
 * Searches users by name for a version-checked, signed-in sender and replies with the number of
 * matches followed by each match serialized.
 */
using WindCompany.Network;

namespace Room.Handlers
{
    public class FindUserByNameHandler : MessageHandler
    {
        long accountID;
        string name;
        public override bool ReadMessage(Datagram receiveDatagram, int receivedLength)
        {
            if (!receiveDatagram.Read(ref name, ref receivedLength))
                return false;
            if (!Network.CheckedConnections.Contains(senderID))
                return false;
            if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                return false;

            return true;
        }

        public override void ExecuteMessage(Datagram sendDatagram)
        {
            // The caller's own account ID is passed along with the name.
            var users = UsersDatabase.FindUsersByName(name, new[] { accountID });

            sendDatagram
                .Reset()
                .Write((byte)SendMessageType.FindUsersByName)
                .Write(users.Count);
            foreach (var user in users)
            {
                // Login and Password are blanked before Serialize so those values are not written
                // into the reply.
                user.Login = "";
                user.Password = "";
                sendDatagram.Write(user.Serialize());
            }
            // The reply holds a count followed by a variable number of records, and it goes out
            // through the fragmented reliable send.
            Network.SendReliableFragmented(senderID);
        }
    }
}
