using Security.Interfaces.Certificates;
using Serialization.BER;
using Security.Interfaces;

namespace Security.Interfaces {
    /// <summary>
    /// This interface represents an ECA protocol (SSL) client object
    /// </summary>
    public interface IECAProtocolClient:
        IECAProtocolTerminal {
        /// <summary>
        /// Gets or sets the original credentials
        /// </summary>
        
        byte[] OriginalCredential { get; set; }
        
        /// <summary>
        /// Gets or sets the name being requested by the client
        /// </summary>
        
        string NameRequested { get; set; }

        /// <summary>
        /// Gets or sets the service identification
        /// </summary>
        
        string ServiceIdentification { get; set; }

        /// <summary>
        /// Gets the ticket payload for authentication
        /// </summary>
        byte[] TicketPayload {  get; }
    }
}
