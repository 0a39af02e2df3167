/*
 * Server stub that routes DSASign and DSAVerify requests to the IDSASigner service. It reads each
 * argument in the order written and appends the results to the response.
 */
using Common;
using Security.Interfaces.KeyStores;
using System;

namespace Security.Serialization.Stubs
{
    public class StubForIDSASigner : KeyStoreServiceServerStub
    {
        public StubForIDSASigner(IServiceProvider target) : base(target)
        {
        }

        public override ServiceResponse Transact(ServiceRequest request)
        {
            var loc = _target.GetService<IDSASigner>();
            var rsp = PrepareResponse(request);
            // An unrecognised method name returns a response with no elements.
            switch (request.MethodName)
            {
                case "DSASign":
                    {
                        var hash = request.Get<byte[]>();
                        var key = request.Get<Key>();
                        // The two out values are appended r first, then s, so the caller must read
                        // them back in that order.
                        loc.DSASign(hash, key, out var r, out var s);
                        rsp.Set(r);
                        rsp.Set(s);
                    }
                    break;

                case "DSAVerify":
                    {
                        var hash = request.Get<byte[]>();
                        var key = request.Get<Key>();
                        var r = request.Get<byte[]>();
                        var s = request.Get<byte[]>();
                        var result = loc.DSAVerify(hash, key, r, s);
                        rsp.Set(result);
                    }
                    break;
            }
            return rsp;
        }
    }
}
