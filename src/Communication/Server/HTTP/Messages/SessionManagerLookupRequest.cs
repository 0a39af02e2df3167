/*
 * Carries a session identifier and item key for a lookup.
 */
namespace Communication.Server.HTTP.Messages
{
    public class SessionManagerLookupRequest
    {
        public byte[] SessionIdentifier;
        public string ItemKey;
    }
}
