using Security.Tickets;
using Serialization.BER;

namespace Security.Serialization
{
    /// <summary>
    /// A class for writing/reading tickets.
    /// </summary>
    public class TicketSerializer : BERSerializer
    {
        /// <summary>
        /// Only the types that TicketTypeSet lists can be serialized.
        /// </summary>
        public TicketSerializer() : base(new TicketTypeSet().GetTypes())
        { }
    }
}
