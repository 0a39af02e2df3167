/*
 * A Received header kept as plain text, with no parsing of its own.
 */
namespace Serialization.MIME.Headers
{
    public class ReceivedHeader : InternetHeader
    {
        public ReceivedHeader(string key, string value) : base(key, value)
        {
        }
    }
}
