/*
 * Base for headers carrying one identifier, with surrounding angle brackets and whitespace
 * stripped.
 */
namespace Serialization.MIME.Headers
{
    public abstract class IdentificationHeader : InternetHeader
    {
        protected static readonly char[] TrimableCharacters = new[] { '<', '>', ' ', '\t', '\r', '\n' };

        public readonly string Identifier;

        public IdentificationHeader(string key, string value)
            : base(key, value)
        {
            // Trim affects only the ends of the value, so <a@b> becomes a@b.
            Identifier = value.Trim(TrimableCharacters);
        }
    }
}
