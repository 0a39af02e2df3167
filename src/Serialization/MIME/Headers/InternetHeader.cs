namespace Serialization.MIME.Headers
{
    public abstract class InternetHeader : IMimeHeader
    {
        /// <summary>
        /// The header field name.  It is not known for sure whether this should be normalised in any
        /// way or compared in case-sensitive or case-insensitive manners.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The header field value without the header name.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// Base header field value without the header name or any attributes/media features.
        /// </summary>
        public virtual string BaseValue => this.Value;

        /// <summary>
        /// Constructor to set the name and header field value.
        /// </summary>
        public InternetHeader(string key, string value)
        {
            Name = key;
            Value = value;
        }

        public override string ToString() => this.Name + ": " + this.Value;
    }
}
