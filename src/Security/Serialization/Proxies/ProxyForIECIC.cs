/*
 * Client proxy that forwards every IECIC method as a ServiceRequest named after the method and
 * reads the result from the reply. Each method's Set order mirrors the Get order in StubForIECIC.
 * For example, IssueCertificate sends data, k, cakey and the stub reads data, k, cakey, so
 * changing one side alone misaligns every value after the change.
 */
using System;


using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    /// <summary>
    /// Implementation of a proxy for the messaging protocol.
    /// </summary>
    public class ProxyForIECIC : KeyStoreServiceClientProxy, IECIC
    {
        public ProxyForIECIC(IRemotePrincipalTerminal terminal, String handle)
            : base(terminal, handle)
        {
        }

        /// <summary>
        /// Sends issuer, gamma and data, and returns the single Key the server puts in the reply.
        /// </summary>
        public Key LoadCertificate(Key issuer, byte[] gamma, byte[] data)
        {
            ServiceRequest req = this.CreateRequest(typeof(IECIC), "LoadCertificate");
            req.Set(issuer);
            req.Set(gamma);
            req.Set(data);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }

        /// <summary>
        /// Only cckey goes out. The reply carries two Keys, read as gamma and then k, matching the
        /// stub, which sets gamma before k.
        /// </summary>
        public void BeginCertificate(Key cckey, out Key gamma, out Key k)
        {
            ServiceRequest req = this.CreateRequest(typeof(IECIC), "BeginCertificate");
            req.Set(cckey);

            ServiceResponse resp = this.Transact(req);
            gamma = resp.Get<Key>();
            k = resp.Get<Key>();
        }

        public byte[] IssueCertificate(byte[] data, Key k, Key cakey)
        {
            ServiceRequest req = this.CreateRequest(typeof(IECIC), "IssueCertificate");
            req.Set(data);
            req.Set(k);
            req.Set(cakey);

            byte[] returnval = this.Transact(req).Get<byte[]>();
            return returnval;
        }

        /// <summary>
        /// ReceiveCertificate sends data before cckey, then s. This differs from BeginCertificate,
        /// which sends cckey alone.
        /// </summary>
        public Key ReceiveCertificate(byte[] data, Key cckey, byte[] s)
        {
            ServiceRequest req = this.CreateRequest(typeof(IECIC), "ReceiveCertificate");
            req.Set(data);
            req.Set(cckey);
            req.Set(s);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }

        public byte[] AcceptCertificate(byte[] data, Key key)
        {
            ServiceRequest req = this.CreateRequest(typeof(IECIC), "AcceptCertificate");
            req.Set(data);
            req.Set(key);

            byte[] returnval = this.Transact(req).Get<byte[]>();
            return returnval;
        }

        public bool VerifySignature(byte[] data, Key key, byte[] signature)
        {
            ServiceRequest req = this.CreateRequest(typeof(IECIC), "VerifySignature");
            req.Set(data);
            req.Set(key);
            req.Set(signature);

            bool returnval = this.Transact(req).Get<bool>();
            return returnval;
        }
    }
}
