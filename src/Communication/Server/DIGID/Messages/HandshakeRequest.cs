/*
 * The handshake request message as plain public fields, plus the service binding of service,
 * endpoint and token that responses list.
 */
namespace Communication.Server.DIGID.Messages
{
    public class HandshakeServiceBinding
    {
        public string service;

        public string endpoint;

        public string token;
    }

    public class HandshakeRequest
    {
        public string op;

        public string code;

        public string state;

        public string hsurl;

        public string service;

        public byte[] data;

        public bool wanttoken;

        public bool wantsepl;
    }
}
