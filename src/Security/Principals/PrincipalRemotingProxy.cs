/*
 * Server-side entry point that turns a raw request, given as a byte array or a stream, into a
 * ServiceMessage, hands it to the wrapped terminal, and serializes the reply back into a stream.
 * When a stream protection object is supplied, the incoming stream is unprotected before it is
 * deserialized and the outgoing stream is protected after it is serialized. Without one, both
 * streams pass through unchanged.
 */
using System;


using Security.Serialization;
using Security.Interfaces;

namespace Security.Principals
{
    public class PrincipalRemotingProxy : IRemotePrincipalTerminal
    {
        private readonly IRemotePrincipalTerminal _host;
        private readonly ISecurityStreamProtection _protection;

        public PrincipalRemotingProxy(IRemotePrincipalTerminal host, ISecurityStreamProtection protection)
        {
            this._host = host;
            this._protection = protection;
        }

        public object Transact(Object oreq)
        {
            // A byte array is wrapped in a MemoryStream so it takes the same stream path as a
            // stream argument.
            if (oreq is byte[])
            {
                byte[] bin = (byte[])oreq;
                oreq = new System.IO.MemoryStream(bin);
            }

            if (oreq is System.IO.Stream)
            {
                System.IO.Stream sreq = (System.IO.Stream)oreq;
                System.IO.Stream sresp;
                System.IO.Stream s;

                if (this._protection != null)
                    s = this._protection.UnProtect(sreq, null);
                else
                    s = sreq;

                ServiceMessage msg = new ServiceMessageSerializer().Deserialize(s);
                // The host's reply is cast to ServiceResponse, so a host that returns any other
                // type raises InvalidCastException here.
                ServiceMessage respmsg = (ServiceResponse)this._host.Transact(msg);
                sresp = new System.IO.MemoryStream();
                new ServiceMessageSerializer().Serialize(respmsg, sresp);
                // Rewind the stream so Protect, or the caller, reads the serialized reply from its
                // start rather than from its end.
                sresp.Position = 0;

                if (this._protection != null)
                    return this._protection.Protect(sresp, null);
                else
                    return sresp;
            }

            // Any other argument type, including null, is rejected here. A null argument appears
            // in the message as an empty pair of brackets.
            throw new ArgumentException("E3085-02: principal remoting server argument [" + (oreq != null ? oreq.ToString() : null) + "] was not accepted.");
        }
    }
}
