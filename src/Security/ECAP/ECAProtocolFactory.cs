/*
 * Builds the four kinds of ECAP endpoint (server, client, anonymous and authority) around a given
 * service provider. By default each is wrapped in a SerializationWrapper using
 * ECAPMessageBERSerializer, so callers exchange serialized messages; setting NoSerialization
 * returns the bare endpoint instead.
 */
using System;

using Security.Interfaces;
using Security.Serialization;

namespace Security.ECAP
{
    /// <summary>
    /// Represents protocol factory.
    /// </summary>
    /// 
    public class ECAProtocolFactory : IECAProtocolFactory
    {
        /// <summary>
        /// Gets or sets a hint to skip serialization.
        /// </summary>
        /// 
        public bool NoSerialization { get; set; }

        /// <summary>
        /// Create protocol instace (server role).
        /// </summary>
        /// 
        public ISecurityProtocolTerminal CreateServer(IServiceProvider principal)
        {
            return CreateWrapper(
                new ECAProtocolServer(principal));
        }

        /// <summary>
        /// protectionselector is passed to the client unchanged; 0 requests no selector.
        /// </summary>
        public ISecurityProtocolTerminal CreateClient(IServiceProvider principal, long protectionselector = 0)
        {
            return CreateWrapper(
                new ECAProtocolClient(principal, protectionselector));
        }

        public ISecurityProtocolTerminal CreateAnonymous(IServiceProvider principal)
        {
            return CreateWrapper(
                new ECAProtocolAnonymous(principal));
        }

        public ISecurityProtocolTerminal CreateAuthority(IServiceProvider principal)
        {
            return CreateWrapper(
                new ECAProtocolAuthority(principal));
        }

        private ISecurityProtocolTerminal CreateWrapper(ISecurityProtocolTerminal terminal)
        {
            // NoSerialization is read at creation time, so changing it later does not affect
            // endpoints already returned.
            if (!NoSerialization)
            {
                return new SerializationWrapper(
                    terminal,
                    new ECAPMessageBERSerializer());
            }
            else
            {
                return terminal;
            }
        }
    }
}
