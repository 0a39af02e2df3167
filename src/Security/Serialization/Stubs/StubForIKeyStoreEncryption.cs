/*
 * Server-side stub that dispatches EncryptKey and DecryptKey requests to the IKeyStoreEncryption
 * implementation found through the service provider. It unpacks arguments and packs results in the
 * same order the proxy uses.
 */
using System;

using Common;

using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Stubs
{
    /// <summary>
    /// Implementation of a stub object for the messaging protocol.
    /// </summary>
    public class StubForIKeyStoreEncryption : KeyStoreServiceServerStub
    {
        public StubForIKeyStoreEncryption(IServiceProvider target)
            : base(target)
        {
        }

        public override ServiceResponse Transact(ServiceRequest request)
        {
            IKeyStoreEncryption target = this._target.GetService<IKeyStoreEncryption>();

            ServiceResponse response = PrepareResponse(request);
            switch (request.MethodName)
            {
                case "EncryptKey":
                    {
                        Key x = request.Get<Key>();
                        Key a = request.Get<Key>();
                        byte[] r;
                        byte[] c;
                        // EncryptKey's two out arrays are written r and then c.
                        // ProxyForIKeyStoreEncryption reads them back in that order into its own
                        // out parameters.
                        target.EncryptKey(x, a, out r, out c);
                        response.Set(r);
                        response.Set(c);
                    }
                    break;
                case "DecryptKey":
                    {
                        // DecryptKey reads a first, then r and c as byte arrays, which is the
                        // order the proxy sets them in.
                        Key a = request.Get<Key>();
                        byte[] r = request.Get<byte[]>();
                        byte[] c = request.Get<byte[]>();
                        Key returnval = target.DecryptKey(a, r, c);
                        response.Set(returnval);
                    }
                    break;

            }
            return response;
        }
    }
}
