/*
 * Lookup result: success flag plus stored content and its type.
 */
namespace Communication.Server.HTTP.Messages
{
    public class SessionManagerLookupResponse
    {
        public bool Success;
        public string ContentType;
        public byte[] Content;
    }
}
