/*
 * Base of the message types; its Elements list, which starts empty, is BER field 1.
 */
using Security.ECAP.Elements;
using Serialization;

namespace Security.ECAP.Messages
{
    public abstract class Message
    {
        [BERSerialization(1)]
        public List<object> Elements = new List<object>();

    }
}
