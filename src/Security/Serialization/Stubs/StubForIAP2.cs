/*
 * Server stub that dispatches IAP2 requests by method name. Each case pops the arguments in the
 * order the caller appended them, calls the service obtained from the provider, and appends the
 * single result to the response. Because ServiceMessage.Get reads positionally, argument order and
 * types must match the calling side exactly.
 */
using Common;
using Security.Interfaces.KeyStores;
using System;

namespace Security.Serialization.Stubs
{
    public class StubForIAP2 : KeyStoreServiceServerStub
    {
        public StubForIAP2(IServiceProvider target) : base(target)
        {
        }

        public override ServiceResponse Transact(ServiceRequest request)
        {
            var loc = _target.GetService<IAP2>();
            var rsp = PrepareResponse(request);
            // An unrecognised method name falls through the switch and returns a response with no
            // elements rather than an error.
            switch (request.MethodName)
            {
                case "CreateChallenge":
                    {
                      var publickeyA = request.Get<Key>();
                      var publickeyB = request.Get<Key>();
                      // The signer key travels as raw bytes, while the other three arguments are
                      // Key records.
                      var signerkeyA = request.Get<byte[]>();
                      var keyAHint = request.Get<Key>();
                      var response = loc.CreateChallenge(publickeyA, publickeyB, signerkeyA, keyAHint);
                      rsp.Set(response);
                    }
                    break;

                case "VerifyChallenge":
                    {
                        var publickeyA = request.Get<Key>();
                        var publickeyB = request.Get<Key>();
                        var privatekeyA = request.Get<Key>();
                        var challenge = request.Get<byte[]>();
                        var signer_key_A = request.Get<byte[]>();
                        var is_verified = loc.VerifyChallenge(publickeyA, publickeyB, privatekeyA, challenge, signer_key_A);
                        // The boolean result is encoded under the BOOLEAN tag and decoded as a
                        // bool on the other side.
                        rsp.Set(is_verified);
                    }
                    break;

                case "CreateResponse":
                    {
                        var publickeyA = request.Get<Key>();
                        var publickeyB = request.Get<Key>();
                        var privatekeyB = request.Get<Key>();
                        var challenge = request.Get<byte[]>();
                        var signer_keyB = request.Get<byte[]>();
                        var response = loc.CreateResponse(publickeyA, publickeyB, privatekeyB, challenge, signer_keyB);
                        rsp.Set(response);
                    }
                    break;

                case "VerifyResponse":
                    {
                        var publickeyA = request.Get<Key>();
                        var publickeyB = request.Get<Key>();
                        var privatekeyA = request.Get<Key>();
                        var challenge = request.Get<byte[]>();
                        var signerkeyB = request.Get<byte[]>();
                        // The response bytes are the sixth argument, read last after the signer
                        // key, so the caller must append them last.
                        var response = request.Get<byte[]>();
                        var is_verified = loc.VerifyResponse(publickeyA, publickeyB, privatekeyA, challenge, signerkeyB, response);
                        rsp.Set(is_verified);
                    }
                    break;
            }
            return rsp;
        }
    }
}
