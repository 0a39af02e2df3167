/*
 * Client proxy for IPasswordStore. Each password activation, verifier and login call is serialized
 * into a ServiceRequest named after the method and sent through the base class's Transact. Inputs
 * are set in parameter order, and outputs are read in the order StubForIPasswordStore sets them,
 * so this file and the stub must change together.
 */
using System;


using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    /// <summary>
    /// Implementation of a proxy for the messaging protocol.
    /// </summary>
    public class ProxyForIPasswordStore : KeyStoreServiceClientProxy, IPasswordStore
    {
        public ProxyForIPasswordStore(IRemotePrincipalTerminal terminal, String handle)
            : base(terminal, handle)
        {
        }

        /// <summary>
        /// The two out arrays come back in one reply and are read as r and then s.
        /// </summary>
        public void BeginPasswordActivation(byte[] ph1, Key c, Key seph, out byte[] r, out byte[] s)
        {
            ServiceRequest req = this.CreateRequest(typeof(IPasswordStore), "BeginPasswordActivation");
            req.Set(ph1);
            req.Set(c);
            req.Set(seph);

            ServiceResponse resp = this.Transact(req);
            r = resp.Get<byte[]>();
            s = resp.Get<byte[]>();
        }

        public Key DecryptPasswordActivation(Key c, Key seph, byte[] c1, byte[] c2)
        {
            ServiceRequest req = this.CreateRequest(typeof(IPasswordStore), "DecryptPasswordActivation");
            req.Set(c);
            req.Set(seph);
            req.Set(c1);
            req.Set(c2);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }

        /// <summary>
        /// ContinuePasswordActivation adds the string ac after seph and gets back a single byte
        /// array for r.
        /// </summary>
        public void ContinuePasswordActivation(byte[] ph1, Key c, Key seph, string ac, out byte[] r)
        {
            ServiceRequest req = this.CreateRequest(typeof(IPasswordStore), "ContinuePasswordActivation");
            req.Set(ph1);
            req.Set(c);
            req.Set(seph);
            req.Set(ac);

            ServiceResponse resp = this.Transact(req);
            r = resp.Get<byte[]>();
        }

        /// <summary>
        /// The order here is c, key, seph, then ac and ver. The stub reads the same five values in
        /// that order before calling VerifyPasswordActivation.
        /// </summary>
        public bool VerifyPasswordActivation(Key c, Key key, Key seph, string ac, byte[] ver)
        {
            ServiceRequest req = this.CreateRequest(typeof(IPasswordStore), "VerifyPasswordActivation");
            req.Set(c);
            req.Set(key);
            req.Set(seph);
            req.Set(ac);
            req.Set(ver);

            bool returnval = this.Transact(req).Get<bool>();
            return returnval;
        }

        public Key Decrypt(Key key, byte[] c1, byte[] c2)
        {
            ServiceRequest req = this.CreateRequest(typeof(IPasswordStore), "Decrypt");
            req.Set(key);
            req.Set(c1);
            req.Set(c2);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }

        /// <summary>
        /// CreatePasswordVerifier has the same shape as BeginPasswordActivation: it sends ph1, c
        /// and seph, and r then s come back.
        /// </summary>
        public void CreatePasswordVerifier(byte[] ph1, Key c, Key seph, out byte[] r, out byte[] s)
        {
            ServiceRequest req = this.CreateRequest(typeof(IPasswordStore), "CreatePasswordVerifier");
            req.Set(ph1);
            req.Set(c);
            req.Set(seph);

            ServiceResponse resp = this.Transact(req);
            r = resp.Get<byte[]>();
            s = resp.Get<byte[]>();
        }

        public bool VerifyPasswordLogin(Key c, Key key, byte[] r, byte[] s)
        {
            ServiceRequest req = this.CreateRequest(typeof(IPasswordStore), "VerifyPasswordLogin");
            req.Set(c);
            req.Set(key);
            req.Set(r);
            req.Set(s);

            bool returnval = this.Transact(req).Get<bool>();
            return returnval;
        }

        /// <summary>
        /// This method sends c before ph1, the reverse of the methods above that send ph1 first.
        /// The stub reads c and then ph1 to match.
        /// </summary>
        public Key ComputePasswordVerificationKey(Key c, byte[] ph1)
        {
            ServiceRequest req = this.CreateRequest(typeof(IPasswordStore), "ComputePasswordVerificationKey");
            req.Set(c);
            req.Set(ph1);

            Key returnval = this.Transact(req).Get<Key>();
            return returnval;
        }
    }
}
