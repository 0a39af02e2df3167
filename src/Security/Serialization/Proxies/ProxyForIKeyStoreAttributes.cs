/*
 * Client proxy that reads and writes key attributes over the request/response channel. Each call
 * names the interface and the method so the server stub can dispatch it, and sends the key before
 * the attribute.
 */
using System;


using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    /// <summary>
    /// Implementation of a proxy for the messaging protocol.
    /// </summary>
    public class ProxyForIKeyStoreAttributes : KeyStoreServiceClientProxy, IKeyStoreAttributes
    {
        public ProxyForIKeyStoreAttributes(IRemotePrincipalTerminal terminal, String handle)
            : base(terminal, handle)
        {
        }

        public byte[] GetKeyAttribute(Key key, KeyAttribute attr)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreAttributes), "GetKeyAttribute");
            req.Set(key);
            req.Set(attr);

            byte[] returnval = this.Transact(req).Get<byte[]>();
            return returnval;
        }

        public void SetKeyAttribute(Key key, KeyAttribute attr, byte[] value)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreAttributes), "SetKeyAttribute");
            req.Set(key);
            req.Set(attr);
            req.Set(value);

            // SetKeyAttribute expects nothing back, so the reply is discarded once Transact
            // returns.
            this.Transact(req);
        }
    }
}
