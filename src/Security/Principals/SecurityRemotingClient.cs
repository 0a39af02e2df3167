/*
 * Sends a ServiceRequest over a remote terminal. The request is serialized to a stream, optionally
 * protected, and passed to the inner terminal. The reply may be a MemoryStream, another Stream or
 * a byte array; it is turned into a stream, optionally unprotected and deserialized into a
 * ServiceResponse.
 */
namespace Security.Principals;

using System;
using System.IO;
using Security.Interfaces;
using Security.Serialization;

public class SecurityRemotingClient : IRemotePrincipalTerminal
{
    private readonly IRemotePrincipalTerminal _remote;
    private readonly ISecurityStreamProtection _protection;
    
    public SecurityRemotingClient(IRemotePrincipalTerminal remote, ISecurityStreamProtection protection)
    {
        // The remote terminal is required. Protection may be null, and then requests and replies
        // travel unprotected.
        _remote = remote ?? throw new ArgumentNullException();
        _protection = protection;
    }
    
    public virtual object Transact(object oreq)
    {
        if (oreq is ServiceRequest sreq)
        {
            Stream cipher_req;
            var plain_req = new MemoryStream();
            new ServiceMessageSerializer().Serialize(sreq, plain_req);
            // Rewinding lets Protect, or the remote terminal when there is no protection, read the
            // serialized request from its start.
            plain_req.Position = 0;

            cipher_req = _protection == null ? plain_req : _protection.Protect(plain_req, null);
            object resp = _remote.Transact(cipher_req);

            Stream resp_data;
            // A MemoryStream reply is used as it is, without rewinding. Any other stream is copied
            // into a new MemoryStream and rewound.
            if (resp is MemoryStream sr)
            {
                resp_data = sr;
            }
            else if (resp is Stream sn)
            {
                resp_data = new MemoryStream();
                sn.CopyTo(resp_data);
                resp_data.Position = 0;
            }
            else if (resp is byte[] arr)
            {
                resp_data = new MemoryStream(arr);
            }
            else
            {
                throw new ArgumentException("E2173-31: unexpected [" + resp?.ToString() + "] received from RPM.");
            }

            var plain_resp = _protection == null ? resp_data : _protection.UnProtect(resp_data, null);            
            // The cast throws InvalidCastException if the deserialized object is not a
            // ServiceResponse.
            return (ServiceResponse)new ServiceMessageSerializer().Deserialize(plain_resp);
        }
        else
        {
            throw new ArgumentException("E2173-30: expected [ServiceRequest].");
        }
    }
}
