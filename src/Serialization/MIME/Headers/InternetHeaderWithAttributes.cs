using System.Collections.Specialized;

namespace Serialization.MIME.Headers
{
    /// <summary>
    /// This is a header which contains MIME attributes.  Use this either for headers
    /// which have attributes, or could potentially have attributes.
    /// </summary>
    public class InternetHeaderWithAttributes : InternetHeader
    {
        /// <summary>
        /// This property contains the parsed fields for those headers which support extra
        /// attributes in a semicolon-separated list.
        /// </summary>
        public NameValueCollection Attributes { get; private set; }

        public InternetHeaderWithAttributes(string key, string value)
            : base(key, value)
        {
            // Starts empty, so Attributes is never null even when there are no attributes.
            this.Attributes = new NameValueCollection();
        }

        /// <summary>
        /// For extended classes, this method allows specialising the attribute collection after initialisation.
        /// It may also be useful if you already have one, but are not sure if you want to pass it into a new header
        /// object, and want to change it later instead of reconstructing from a header value.
        /// </summary>
        /// <param name="collection">Collection of MIME attributes.</param>
        protected virtual void SetAttributes(NameValueCollection collection)
        {
            // The collection is replaced, not merged, so earlier entries are lost.
            this.Attributes = collection;
        }
    }
}
