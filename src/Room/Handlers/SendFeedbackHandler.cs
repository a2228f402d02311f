/*
 * Stores a star rating and text from a logged-in user as a feedback record; no reply is sent.
 */
using WindCompany.Network;

namespace Room.Handlers
{
    public class SendFeedbackHandler : MessageHandler
    {
        private long accountID;

        private int star;
        private string message;

        public override bool ReadMessage(Datagram receiveDatagram, int receivedLength)
        {
            if (!receiveDatagram.Read(ref star, ref receivedLength))
                return false;

            if (!receiveDatagram.Read(ref message, ref receivedLength))
                return false;

            if (!Network.CheckedConnections.Contains(senderID))
                return false;

            if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                return false;

            return true;
        }

        public override void ExecuteMessage(Datagram sendDatagram)
        {
            // GenerateID is read as a property for each record, and the author is the session's
            // accountID rather than any ID in the payload.
            FeedbacksDatabase.AddFeedback(new FeedbackData().Init(FeedbacksDatabase.GenerateID, accountID, star, message));
        }
    }
}
