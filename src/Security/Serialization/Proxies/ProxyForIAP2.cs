/*
 * Client-side proxy that implements IAP2 by packing each call's arguments into a ServiceRequest
 * tagged with the interface and the method name. The request is sent through the base class's
 * Transact, and the result is unpacked from the returned ServiceResponse. Arguments carry no
 * names, so the order of the Set calls must match the order in which the server stub reads them
 * back.
 */
using System;


using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    /// <summary>
    /// Implementation of a proxy for the messaging protocol.
    /// </summary>
    public class ProxyForIAP2 : KeyStoreServiceClientProxy, IAP2
    {
        public ProxyForIAP2(IRemotePrincipalTerminal terminal, String handle)
            : base(terminal, handle)
        {
        }

        /// <summary>
        /// CreateChallenge sends R1, C, data, R2 in that order. C comes second here, whereas
        /// VerifyChallenge and CreateResponse send R2 second and C third, so each method's order is
        /// fixed by its own stub case.
        /// </summary>
        public byte[] CreateChallenge(Key R1, Key C, byte[] data, Key R2)
        {
            ServiceRequest req = this.CreateRequest(typeof(IAP2), "CreateChallenge");
            req.Set(R1);
            req.Set(C);
            req.Set(data);
            req.Set(R2);

            byte[] returnval = this.Transact(req).Get<byte[]>();
            return returnval;
        }

        public bool VerifyChallenge(Key R1, Key R2, Key C, byte[] data, byte[] s2)
        {
            ServiceRequest req = this.CreateRequest(typeof(IAP2), "VerifyChallenge");
            req.Set(R1);
            req.Set(R2);
            req.Set(C);
            req.Set(data);
            req.Set(s2);

            bool returnval = this.Transact(req).Get<bool>();
            return returnval;
        }

        public byte[] CreateResponse(Key R1, Key R2, Key C, byte[] data, byte[] s2)
        {
            ServiceRequest req = this.CreateRequest(typeof(IAP2), "CreateResponse");
            req.Set(R1);
            req.Set(R2);
            req.Set(C);
            req.Set(data);
            req.Set(s2);

            byte[] returnval = this.Transact(req).Get<byte[]>();
            return returnval;
        }

        /// <summary>
        /// Six values go out, with the two byte arrays S2 and S3 last, and the reply holds a single
        /// bool.
        /// </summary>
        public bool VerifyResponse(Key R1, Key R2, Key C, byte[] data, byte[] S2, byte[] S3)
        {
            ServiceRequest req = this.CreateRequest(typeof(IAP2), "VerifyResponse");
            req.Set(R1);
            req.Set(R2);
            req.Set(C);
            req.Set(data);
            req.Set(S2);
            req.Set(S3);

            bool returnval = this.Transact(req).Get<bool>();
            return returnval;
        }
    }
}
