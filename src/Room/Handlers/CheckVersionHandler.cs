/*
 * Answers a client's version check. A matching version adds the sender to
 * Network.CheckedConnections, which the other handlers require, and the sender gets a reply
 * carrying the match result either way.
 */
using WindCompany.Network;
namespace Room.Handlers
{
    public class CheckVersionHandler : MessageHandler
    {
        int version;

        public override bool ReadMessage(Datagram receiveDatagram, int receivedLength)
        {
            if (!receiveDatagram.Read(ref version, ref receivedLength))
                return false;

            return true;
        }

        public override void ExecuteMessage(Datagram sendDatagram)
        {
            // A mismatched sender is not admitted but is still answered.
            if (version.Equals(Network.Version))
                Network.CheckedConnections.Add(senderID);

            sendDatagram
                .Reset()
                .Write((byte)SendMessageType.CheckVersion)
                .Write(version.Equals(Network.Version));
            Network.SendReliable(senderID);
        }
    }
}
