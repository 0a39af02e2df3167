/*
 * Parses a Content-Disposition value into its leading kind token and any semicolon-separated
 * attributes, which the name and filename lookups then read. The filename is decoded with RFC 2047
 * only on first access and cached in a Lazy. The enum constructor builds the raw value text and
 * then sends it through the same parsing constructor.
 */
using Common;
using Common.Tokens;
using Serialization.Encodings;
using System;

namespace Serialization.MIME.Headers
{
    public class ContentDispositionHeader : InternetHeaderWithAttributes
    {
        public const string Tag = "Content-Disposition";


        public string Kind { get; }

        public string ElementName => base.Attributes["name"];

        public string FileName => _filename.Value;
        private readonly Lazy<string> _filename;

        public ContentDispositionHeader(string key, string value) : base(key, value)
        {
            var parser = new HeaderParser(value, true);
            this.Kind = parser.Read<GeneralString>();

            // Attributes are read only when a semicolon follows the kind; otherwise the empty
            // collection from the base class stays in place.
            if (parser.TryRead<Semicolon>())
            {
                base.SetAttributes(parser.ReadAttributes());
            }

            _filename = new Lazy<string>(ValidateFileName);

        }

        public ContentDispositionHeader(ContentDispositionKind kind, string? filename = null)
            : this("Content-Disposition", BuildValue(kind, filename))
        {
        }

        public override string ToString()
        {
            return GetType().Name + "(" + Kind + ")";
        }

        static string BuildValue(ContentDispositionKind kind, string? filename)
        {
            // For kind Attachment and filename a.txt the value is attachment; filename= followed
            // by a.txt passed through CQuote. With no filename only the lowercased kind remains.
            return kind.ToString().ToLower() + (filename == null ? null : "; filename=" + filename.CQuote());
        }

        string ValidateFileName()
        {
            // A missing filename attribute gives null, so FileName is null rather than empty and
            // no decoding is attempted.
            string value = base.Attributes["filename"];
            if (value != null)
            {
                var decoder = new Rfc2047Encoding();
                value = decoder.Decode(value);
                return value;
            }

            return null;
        }
    }
}
