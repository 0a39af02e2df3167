using Security;
using Security.Interfaces.Certificates;
using Serialization.BER;

namespace Security.Interfaces {
    /// <summary>
    /// This interface represents an ECA protocol (SSL) server object
    /// </summary>
    public interface IECAProtocolServer:
        IECAProtocolTerminal {

        /// <summary>
        /// Sets whether a name requested by the client is taken in.
        /// </summary>
        bool EnableNameRequested {  get;  set;  }

        /// <summary>
        /// Payload of the ticket that the server hands to the client.
        /// </summary>
        byte[] TicketPayload { get; set; }

        /// <summary>
        /// Gets the requested name
        /// </summary>

        string NameRequested { get; }

        /// <summary>
        /// Gets the service identification
        /// </summary>

        string ServiceIdentification { get; }

        /// <summary>
        /// The original credential or <c>null</c>
        /// </summary>

        byte[] OriginalCredential { get; } 
    }
}
