using Security;
using Security.Interfaces.Certificates;
using Security.Interfaces.Principals;
using Security.Methods;
using Serialization.BER;

#pragma warning disable CS8625

namespace Security.Interfaces {
    /// <summary>
    /// Represents a common base class for classes that implement Security Protocol
    /// Terminals, which are either clients or servers.
    /// </summary>
    public interface IECAProtocolTerminal : 
        ISecurityProtocolTerminal {
        
        /// <summary>
        /// Provides security services for a local resource in a protocol.
        /// </summary>

        ISecurityPrincipal Local { get; }

        /// <summary>
        /// Provides security services for the remote resource in a protocol.
        /// </summary>        

        ISecurityPrincipal Remote { get; }
    }
}
