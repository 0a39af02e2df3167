/*
 * Client proxy that forwards key encryption and decryption to a remote IKeyStoreEncryption. It
 * pairs with StubForIKeyStoreEncryption on the order of arguments and results.
 */
using System;


using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    /// <summary>
    /// Implementation of a proxy for the messaging protocol.
    /// </summary>
    public class ProxyForIKeyStoreEncryption : KeyStoreServiceClientProxy, IKeyStoreEncryption
    {
        public ProxyForIKeyStoreEncryption(IRemotePrincipalTerminal terminal, String handle)
            : base(terminal, handle)
        {
        }

        public void EncryptKey(Key x, Key a, out byte[] r, out byte[] c)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreEncryption), "EncryptKey");
            req.Set(x);
            req.Set(a);

            // EncryptKey's two outputs come back as consecutive byte arrays, r first and c second.
            // This is the order in which the stub sets them.
            ServiceResponse resp = this.Transact(req);
            r = resp.Get<byte[]>();
            c = resp.Get<byte[]>();
        }

        public Key DecryptKey(Key a, byte[] r, byte[] c)
        {
            ServiceRequest req = this.CreateRequest(typeof(IKeyStoreEncryption), "DecryptKey");
            req.Set(a);
            req.Set(r);
            req.Set(c);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }
    }
}
