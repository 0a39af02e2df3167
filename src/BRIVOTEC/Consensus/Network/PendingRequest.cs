/*
 * Pairs an outgoing request message with the handler that should receive its response.
 */
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Network
{
    internal class PendingRequest
    {
        public ResponseHandler Handler { get; }
        public Message Request { get; }

        public PendingRequest(Message request,ResponseHandler responsehandler)
        {
            Request = request;
            Handler = responsehandler;
        }
    }
}
