/*
 * Server-side stub for IPasswordStore. It gets the implementation from the service provider and
 * switches on the method name. For each method it reads the arguments in the order
 * ProxyForIPasswordStore set them, calls the implementation, and writes the return value or the
 * out parameters into the prepared response. Out parameters are written in declaration order,
 * which is the order the proxy reads them back, and a method name with no case throws
 * NotSupportedException.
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
    public class StubForIPasswordStore : KeyStoreServiceServerStub
    {
        public StubForIPasswordStore(IServiceProvider target)
            : base(target)
        {
        }

        public override ServiceResponse Transact(ServiceRequest request)
        {
            IPasswordStore target = this._target.GetService<IPasswordStore>();

            ServiceResponse response = PrepareResponse(request);
            switch (request.MethodName)
            {
                case "BeginPasswordActivation":
                    {
                        byte[] ph1 = request.Get<byte[]>();
                        Key c = request.Get<Key>();
                        Key seph = request.Get<Key>();
                        byte[] r;
                        byte[] s;
                        // r and s start unassigned and are filled by the out call. They are then
                        // set r before s, so the proxy's first read lands in r.
                        target.BeginPasswordActivation(ph1, c, seph, out r, out s);
                        response.Set(r);
                        response.Set(s);
                    }
                    break;
                case "DecryptPasswordActivation":
                    {
                        Key c = request.Get<Key>();
                        Key seph = request.Get<Key>();
                        byte[] c1 = request.Get<byte[]>();
                        byte[] c2 = request.Get<byte[]>();
                        // DecryptPasswordActivation takes four arguments, two Keys and then two
                        // byte arrays, read as c, seph, c1, c2.
                        Key returnval = target.DecryptPasswordActivation(c, seph, c1, c2);
                        response.Set(returnval);
                    }
                    break;
                case "ContinuePasswordActivation":
                    {
                        byte[] ph1 = request.Get<byte[]>();
                        Key c = request.Get<Key>();
                        Key seph = request.Get<Key>();
                        // ac is read as a String after the three values this case shares with
                        // BeginPasswordActivation.
                        String ac = request.Get<String>();
                        byte[] r;
                        target.ContinuePasswordActivation(ph1, c, seph, ac, out r);
                        response.Set(r);
                    }
                    break;
                case "VerifyPasswordActivation":
                    {
                        Key c = request.Get<Key>();
                        Key key = request.Get<Key>();
                        Key seph = request.Get<Key>();
                        String ac = request.Get<String>();
                        byte[] ver = request.Get<byte[]>();
                        // Five values are read in proxy order: c, key, seph, ac, ver. The bool
                        // result is the only response value.
                        bool returnval = target.VerifyPasswordActivation(c, key, seph, ac, ver);
                        response.Set(returnval);
                    }
                    break;
                case "Decrypt":
                    {
                        Key key = request.Get<Key>();
                        byte[] c1 = request.Get<byte[]>();
                        byte[] c2 = request.Get<byte[]>();
                        Key returnval = target.Decrypt(key, c1, c2);
                        response.Set(returnval);
                    }
                    break;
                case "CreatePasswordVerifier":
                    {
                        byte[] ph1 = request.Get<byte[]>();
                        Key c = request.Get<Key>();
                        Key seph = request.Get<Key>();
                        byte[] r;
                        byte[] s;
                        // This case has the same argument and output layout as
                        // BeginPasswordActivation. Each case must still stay aligned with its own
                        // proxy method.
                        target.CreatePasswordVerifier(ph1, c, seph, out r, out s);
                        response.Set(r);
                        response.Set(s);
                    }
                    break;
                case "VerifyPasswordLogin":
                    {
                        Key c = request.Get<Key>();
                        Key key = request.Get<Key>();
                        byte[] r = request.Get<byte[]>();
                        byte[] s = request.Get<byte[]>();
                        bool returnval = target.VerifyPasswordLogin(c, key, r, s);
                        response.Set(returnval);
                    }
                    break;
                case "ComputePasswordVerificationKey":
                    {
                        // c is read before ph1 here, the reverse of the activation cases, matching
                        // ComputePasswordVerificationKey in the proxy.
                        Key c = request.Get<Key>();
                        byte[] ph1 = request.Get<byte[]>();
                        Key returnval = target.ComputePasswordVerificationKey(c, ph1);
                        response.Set(returnval);
                    }
                    break;
                default:
                    // Method names with no case end with this exception rather than an empty
                    // response.
                    throw new NotSupportedException("E4084-01: stub method " + request.MethodName + " was not supported.");
            }

            return response;
        }
    }
}
