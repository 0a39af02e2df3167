/*
 * Server-side stub for IECIC. It resolves the IECIC implementation from the service provider held
 * by the base class and switches on the request's method name. For each method it reads the
 * arguments in the order the client proxy wrote them, calls the implementation, and writes the
 * results into the response built by PrepareResponse. Methods with out parameters write each
 * output into the response in turn.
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
    public class StubForIECIC : KeyStoreServiceServerStub
    {
        public StubForIECIC(IServiceProvider target)
            : base(target)
        {
        }

        public override ServiceResponse Transact(ServiceRequest request)
        {
            // The target is looked up from the provider on every call, so the provider decides
            // which implementation serves each request.
            IECIC target = this._target.GetService<IECIC>();

            // The response is built from the request before dispatch. Every case, including one
            // with no result to set, then returns that same response object.
            ServiceResponse response = PrepareResponse(request);
            switch (request.MethodName)
            {
                case "LoadCertificate":
                    {
                        Key issuer = request.Get<Key>();
                        byte[] gamma = request.Get<byte[]>();
                        byte[] data = request.Get<byte[]>();
                        Key returnval = target.LoadCertificate(issuer, gamma, data);
                        response.Set(returnval);
                    }
                    break;
                case "BeginCertificate":
                    {
                        Key cckey = request.Get<Key>();
                        Key gamma;
                        Key k;
                        // Both outputs are set as gamma and then k, which ProxyForIECIC reads in
                        // the same order into its out parameters.
                        target.BeginCertificate(cckey, out gamma, out k);
                        response.Set(gamma);
                        response.Set(k);
                    }
                    break;
                case "IssueCertificate":
                    {
                        byte[] data = request.Get<byte[]>();
                        Key k = request.Get<Key>();
                        Key cakey = request.Get<Key>();
                        byte[] returnval = target.IssueCertificate(data, k, cakey);
                        response.Set(returnval);
                    }
                    break;
                case "ReceiveCertificate":
                    {
                        byte[] data = request.Get<byte[]>();
                        Key cckey = request.Get<Key>();
                        byte[] s = request.Get<byte[]>();
                        Key returnval = target.ReceiveCertificate(data, cckey, s);
                        response.Set(returnval);
                    }
                    break;
                case "AcceptCertificate":
                    {
                        byte[] data = request.Get<byte[]>();
                        Key key = request.Get<Key>();
                        byte[] returnval = target.AcceptCertificate(data, key);
                        response.Set(returnval);
                    }
                    break;
                case "VerifySignature":
                    {
                        byte[] data = request.Get<byte[]>();
                        Key key = request.Get<Key>();
                        byte[] signature = request.Get<byte[]>();
                        // The bool result is set as it is, so a failed verification reaches the
                        // client as an ordinary false value in the reply.
                        bool returnval = target.VerifySignature(data, key, signature);
                        response.Set(returnval);
                    }
                    break;
            }
            return response;
        }
    }
}
