/*
 * Header whose value is reduced to a trimmed identifier by IdentificationHeader.
 */
namespace Serialization.MIME.Headers
{
    public class MessageReferenceHeader : IdentificationHeader
    {
        public MessageReferenceHeader(string key, string value)
            : base(key, value)
        {
        }
    }
}
