/*
 * Replaces a stored user with a serialized copy sent by the client. It first checks the byte
 * length, a checked and logged-in connection, and that the ID inside matches the session's
 * account.
 */
using WindCompany.Network;

namespace Room.Handlers
{
    public class UpdateUserHandler : MessageHandler
    {
        private long accountID;
        private byte[] userData;

        UserData user;

        public override bool ReadMessage(Datagram receiveDatagram, int receivedLength)
        {
            if (!receiveDatagram.Read(ref userData, ref receivedLength))
                return false;

            // Deserialization is attempted only on exactly DataSize bytes.
            if (!userData.Length.Equals(UserData.DataSize))
                return false;

            user = UserData.Deserialize(userData, 0);

            if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                return false;

            if (!Network.CheckedConnections.Contains(senderID))
                return false;

            if (!user.ID.Equals(accountID))
                return false;

            return true;
        }

        public override void ExecuteMessage(Datagram sendDatagram)
        {
            UserData foundUser = UsersDatabase.FindUser(user.ID);

            if (foundUser != null)
            {
                // Rating grows by the kill difference: stored 10 and incoming 14 adds 4. It is
                // computed before UpdateUser stores the new copy.
                LeaderboardsDatabase.AddRating(user.ID, user.Stats.KillCount - foundUser.Stats.KillCount);
                UsersDatabase.UpdateUser(user);
            }
        }
    }
}
