/*
 * The handshake response message as plain public fields: outcome, operation, state, payload,
 * tokens, user id, a ttl integer, endpoint strings and service bindings.
 */
using System.Collections.Generic;

namespace Communication.Server.DIGID.Messages
{
    public class HandshakeResponse
    {
        public bool success;

        public string op;

        public string state;

        public byte[] data;

        public string message;

        public string token;

        public string refreshtoken;

        public string infourl;

        public string userid;

        public int ttl;

        public List<string> serviceendpoints;

        public List<HandshakeServiceBinding> sepl;
    }
}
