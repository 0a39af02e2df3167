/*
 * Server-side stub that answers key metadata queries. It finds the IKeyStoreInfo implementation,
 * reads any argument the method needs, and places the single result in the response.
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
    public class StubForIKeyStoreInfo : KeyStoreServiceServerStub
    {
        public StubForIKeyStoreInfo(IServiceProvider target)
            : base(target)
        {
        }

        public override ServiceResponse Transact(ServiceRequest request)
        {
            IKeyStoreInfo target = this._target.GetService<IKeyStoreInfo>();

            ServiceResponse response = PrepareResponse(request);
            switch (request.MethodName)
            {
                // GetKeyInfos reads nothing from the request, because the proxy sends no arguments
                // for it.
                case "GetKeyInfos":
                    {
                        KeyInfo[] returnval = target.GetKeyInfos();
                        response.Set(returnval);
                    }
                    break;
                case "GetKeyInfo":
                    {
                        Key key = request.Get<Key>();
                        KeyInfo returnval = target.GetKeyInfo(key);
                        response.Set(returnval);
                    }
                    break;
                case "GetKeysWithAttribute":
                    {
                        // The attribute is the only argument, and the matching keys go back as one
                        // Key array value.
                        KeyAttribute attr = request.Get<KeyAttribute>();
                        Key[] returnval = target.GetKeysWithAttribute(attr);
                        response.Set(returnval);
                    }
                    break;
            }
            return response;
        }
    }
}
