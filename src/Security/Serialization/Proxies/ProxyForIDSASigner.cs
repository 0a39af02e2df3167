/*
 * Client proxy for IDSASigner that sends signing and verification calls as ServiceRequests through
 * the base class. The results are read back from the reply in the order the server sets them.
 */
using System;


using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    /// <summary>
    /// Implementation of a proxy for the messaging protocol.
    /// </summary>
    public class ProxyForIDSASigner : KeyStoreServiceClientProxy, IDSASigner
    {
        public ProxyForIDSASigner(IRemotePrincipalTerminal terminal, String handle)
            : base(terminal, handle)
        {
        }

        public void DSASign(byte[] m, Key key, out byte[] rout, out byte[] sout)
        {
            ServiceRequest req = this.CreateRequest(typeof(IDSASigner), "DSASign");
            req.Set(m);
            req.Set(key);

            // The reply holds two byte arrays. The first read fills rout and the second fills
            // sout, so the server must set them in that order.
            ServiceResponse resp = this.Transact(req);
            rout = resp.Get<byte[]>();
            sout = resp.Get<byte[]>();
        }

        public bool DSAVerify(byte[] m, Key key, byte[] rin, byte[] sin)
        {
            ServiceRequest req = this.CreateRequest(typeof(IDSASigner), "DSAVerify");
            req.Set(m);
            req.Set(key);
            req.Set(rin);
            req.Set(sin);

            bool returnval = this.Transact(req).Get<bool>();
            return returnval;
        }
    }
}
