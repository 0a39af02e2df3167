namespace Serialization.MIME.Headers
{
    /// <summary>
    /// Internet message header which refers back to the sender's local unique id for this message.
    /// </summary>
    public class MessageIdentificationHeader : IdentificationHeader
    {
        public MessageIdentificationHeader(string key, string value)
            : base(key, value)
        {
        }
    }
}
