/*
 * Client proxy for IKeyStoreSecret that creates keys, computes shared secrets and derives session
 * keys on the remote side. Each call sends its arguments in order and reads one value back from
 * the reply.
 */
using System;


using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    /// <summary>
    /// Implementation of a proxy for the messaging protocol.
    /// </summary>
    public class ProxyForIKeyStoreSecret : KeyStoreServiceClientProxy, IKeyStoreSecret
    {
        public ProxyForIKeyStoreSecret(IRemotePrincipalTerminal terminal, String handle)
            : base(terminal, handle)
        {
        }

        /// <summary>
        /// CreateEphemeral sends only the method name, and the new Key comes back as the sole reply
        /// value.
        /// </summary>
        public Key CreateEphemeral()
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreSecret), "CreateEphemeral");

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }

        public Key CreateStatic(string label)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreSecret), "CreateStatic");
            req.Set(label);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }

        /// <summary>
        /// self is sent before peer, and the server stub reads them in that order. Swapping the two
        /// Sets here would swap which key fills which parameter there.
        /// </summary>
        public Key CalculateSecret(Key self, Key peer)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreSecret), "CalculateSecret");
            req.Set(self);
            req.Set(peer);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }

        public byte[] DeriveSessionKey(Key seph, byte[] tweak)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreSecret), "DeriveSessionKey");
            req.Set(seph);
            req.Set(tweak);

            byte[] returnval = this.Transact(req).Get<byte[]>();
            return returnval;
        }
    }
}
