/*
 * Client proxy that queries key metadata from a remote IKeyStoreInfo. Each call is sent as a
 * ServiceRequest, and the method returns the single value in the reply.
 */
using System;


using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    /// <summary>
    /// Implementation of a proxy for the messaging protocol.
    /// </summary>
    public class ProxyForIKeyStoreInfo : KeyStoreServiceClientProxy, IKeyStoreInfo
    {
        public ProxyForIKeyStoreInfo(IRemotePrincipalTerminal terminal, String handle)
            : base(terminal, handle)
        {
        }

        public KeyInfo[] GetKeyInfos()
        {
            // GetKeyInfos takes no arguments, so the request carries only what CreateRequest puts
            // in it.
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreInfo), "GetKeyInfos");

            KeyInfo[] returnval = this.Transact(req).Get<KeyInfo[]>();
            return returnval;
        }

        public KeyInfo GetKeyInfo(Key key)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreInfo), "GetKeyInfo");
            req.Set(key);

            KeyInfo returnval = this.Transact(req).Get<KeyInfo>();
            return returnval;
        }

        public Key[] GetKeysWithAttribute(KeyAttribute attr)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreInfo), "GetKeysWithAttribute");
            req.Set(attr);

            // The whole Key array travels as one response value and is read with a single Get.
            Key[] returnval = this.Transact(req).Get<Key[]>();
            return returnval;
        }
    }
}
