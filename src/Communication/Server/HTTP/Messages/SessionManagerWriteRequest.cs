/*
 * Carries session content, its type, timestamp, identifier, item key and SAD for writing.
 */
using Communication.Interfaces;
using System;

namespace Communication.Server.HTTP.Messages
{
    public class SessionManagerWriteRequest
    {
        public DateTime Timestamp;
        public byte[] Content;
        public string ContentType;
        public byte[] SessionIdentifier;
        public string ItemKey;
        public SessionAuthenticationData SAD;
    }
}
