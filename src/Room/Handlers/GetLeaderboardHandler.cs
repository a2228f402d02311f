/*
 * Sends one of four leaderboards to the sender. ReadMessage casts a byte to LeaderboardType, and
 * ExecuteMessage writes that type. WriteLeaderboard then adds the caller's own place and rating,
 * followed by up to 50 entries in the leaderboard's enumeration order. A byte matching no case is
 * echoed back with no leaderboard data after it.
 */
using System;
using WindCompany.Network;

namespace Room.Handlers
{
    public class GetLeaderboardHandler : MessageHandler
    {
        byte typeByte;
        LeaderboardType type;
        long accountID;
        public override bool ReadMessage(Datagram receiveDatagram, int receivedLength)
        {
            if (!receiveDatagram.Read(ref typeByte, ref receivedLength))
                return false;

            type = (LeaderboardType)typeByte;

            if (!Network.CheckedConnections.Contains(senderID))
                return false;
            if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                return false;

            return true;
        }

        public override void ExecuteMessage(Datagram sendDatagram)
        {
            sendDatagram
                .Reset()
                .Write((byte)SendMessageType.GetLeaderboard)
                .Write((byte)type);
            switch (type)
            {
                case LeaderboardType.Daily:
                    WriteLeaderboard(LeaderboardsDatabase.DailyLeaderboard, sendDatagram);
                    break;
                case LeaderboardType.Weakly:
                    WriteLeaderboard(LeaderboardsDatabase.WeeklyLeaderboard, sendDatagram);
                    break;
                case LeaderboardType.Seasonly:
                    WriteLeaderboard(LeaderboardsDatabase.SeasonlyLeaderboard, sendDatagram);
                    break;
                case LeaderboardType.AllTime:
                    WriteLeaderboard(LeaderboardsDatabase.AllTimeLeaderboard, sendDatagram);
                    break;
                default:
                    break;
            }
            Network.SendReliable(senderID);
        }
        /// <summary>
        /// Appends the caller's placement and then the listed entries to a datagram that already
        /// holds the message type and leaderboard type.
        /// </summary>
        void WriteLeaderboard(Leaderboard leaderboard, Datagram sendDatagram)
        {
            var place = 0;
            var placeIndex = sendDatagram.index;
            // A zero long reserves room for the caller's place and rating. When the caller is
            // found at position n, the code seeks back, writes n and the rating, and returns to
            // the end. If the caller is absent, the slot stays zero, so the caller gets place 0; a
            // caller on the third node gets place 3.
            sendDatagram.Write(0L);
            foreach (var node in leaderboard)
            {
                place++;
                if (accountID.Equals(node.UserID))
                {
                    var endIndex = sendDatagram.index;
                    sendDatagram.Seek(placeIndex).Write(place).Write(node.Rating).Seek(endIndex);
                    break;
                }
            }

            // The entry count is capped at 50: a board of 120 sends 50, and a board of 7 sends 7.
            var max = Math.Min(leaderboard.Count, 50);
            sendDatagram.Write(max);
            foreach (var node in leaderboard)
            {
                // The post-decrement makes the loop write exactly max entries. With max 2 it
                // writes twice and returns on the third pass.
                if (max-- < 1)
                    return;

                var user = UsersDatabase.FindUser(node.UserID);
                sendDatagram
                    .Write(user.ID)
                    .Write(node.Rating)
                    .Write(user.Nickname)
                    .Write((byte)user.CountryCode);
            }
        }
    }
}
