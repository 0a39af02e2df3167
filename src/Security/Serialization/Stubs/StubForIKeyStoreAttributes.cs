/*
 * Server-side stub that decodes key attribute requests. It reads the key and the attribute from
 * the request and calls the IKeyStoreAttributes implementation obtained from the service provider.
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
    public class StubForIKeyStoreAttributes : KeyStoreServiceServerStub
    {
        public StubForIKeyStoreAttributes(IServiceProvider target)
            : base(target)
        {
        }

        public override ServiceResponse Transact(ServiceRequest request)
        {
            IKeyStoreAttributes target = this._target.GetService<IKeyStoreAttributes>();

            ServiceResponse response = PrepareResponse(request);
            switch (request.MethodName)
            {
                case "GetKeyAttribute":
                    {
                        Key key = request.Get<Key>();
                        // The attribute is read with its own type, KeyAttribute, after the key,
                        // mirroring the order of the proxy's Set calls.
                        KeyAttribute attr = request.Get<KeyAttribute>();
                        byte[] returnval = target.GetKeyAttribute(key, attr);
                        response.Set(returnval);
                    }
                    break;
                case "SetKeyAttribute":
                    {
                        Key key = request.Get<Key>();
                        KeyAttribute attr = request.Get<KeyAttribute>();
                        byte[] value = request.Get<byte[]>();
                        // SetKeyAttribute has no result, so the response goes back with no values
                        // set, and the proxy discards it.
                        target.SetKeyAttribute(key, attr, value);
                    }
                    break;
            }
            return response;
        }
    }
}
