using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Network
{
    /// <summary>
    /// Handles the response messages
    /// </summary>
    public delegate IEnumerable<Message> ResponseHandler(Message response);
}
