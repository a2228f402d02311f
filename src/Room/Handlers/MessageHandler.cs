/*
 * Base for request handlers: HandleMessage stores the sender, then runs ReadMessage and runs
 * ExecuteMessage only if it returns true, so subclasses parse into fields before acting.
 */
using WindCompany.Network;

namespace Room.Handlers
{
    public abstract class MessageHandler
    {
        protected long senderID;

        public abstract bool ReadMessage(Datagram receiveDatagram, int receivedLength);
        public abstract void ExecuteMessage(Datagram sendDatagram);
        public void HandleMessage(Datagram receiveDatagram, int receivedLength, Datagram sendDatagram, long senderID)
        {
            this.senderID = senderID;

            if (!ReadMessage(receiveDatagram, receivedLength))
                return;

            ExecuteMessage(sendDatagram);
        }
    }
}
