/*
 * Server-side stub that dispatches key creation, shared-secret and session-key requests to the
 * IKeyStoreSecret implementation from the service provider. It reads arguments in the proxy's
 * order and sets the single result in the response.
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
    public class StubForIKeyStoreSecret : KeyStoreServiceServerStub
    {
        public StubForIKeyStoreSecret(IServiceProvider target)
            : base(target)
        {
        }

        public override ServiceResponse Transact(ServiceRequest request)
        {
            IKeyStoreSecret target = this._target.GetService<IKeyStoreSecret>();

            ServiceResponse response = PrepareResponse(request);
            switch (request.MethodName)
            {
                case "CreateEphemeral":
                    {
                        // CreateEphemeral takes nothing from the request, and the created Key is
                        // the only response value.
                        Key returnval = target.CreateEphemeral();
                        response.Set(returnval);
                    }
                    break;
                case "CreateStatic":
                    {
                        String label = request.Get<String>();
                        Key returnval = target.CreateStatic(label);
                        response.Set(returnval);
                    }
                    break;
                case "CalculateSecret":
                    {
                        // The first Key read is the one the proxy sent as self, and it is passed
                        // as the first argument. The order of these two reads therefore decides
                        // which key fills which parameter.
                        Key key = request.Get<Key>();
                        Key peer = request.Get<Key>();
                        Key returnval = target.CalculateSecret(key, peer);
                        response.Set(returnval);
                    }
                    break;
                case "DeriveSessionKey":
                    {
                        Key seph = request.Get<Key>();
                        // tweak follows seph in the request and is passed through to
                        // DeriveSessionKey unchanged.
                        byte[] tweak = request.Get<byte[]>();
                        byte[] returnval = target.DeriveSessionKey(seph, tweak);
                        response.Set(returnval);
                    }
                    break;
            }
            return response;
        }
    }
}
