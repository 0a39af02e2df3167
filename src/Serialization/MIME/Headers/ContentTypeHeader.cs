/*
 * Parses a Content-Type value into a lowercased media type plus optional attributes such as
 * boundary and charset. BaseValue returns the media type without its attributes.
 */
using Common;
using Common.Tokens;
using System;

namespace Serialization.MIME.Headers
{
    public class ContentTypeHeader : InternetHeaderWithAttributes
    {
        public const string Tag = "Content-Type";

        public readonly string ContentType;

        public override string BaseValue => this.ContentType;

        public string Boundary => Attributes["boundary"];

        /// <summary>
        /// Works case-insensitively only because ContentType was lowercased in the constructor, so
        /// Multipart/Mixed also counts.
        /// </summary>
        public bool IsMultiPart => ContentType.StartsWith("multipart/");

        public string CharSet => Attributes["charset"];

        public ContentTypeHeader(string key, string value) : base(key, value)
        {
            var parser = new HeaderParser(value, true);
            ContentType = parser.Read<GeneralString>().ToLower();

            // Without a semicolon the attribute collection stays empty, so Boundary and CharSet
            // are null.
            if (parser.TryRead<Semicolon>())
            {
                base.SetAttributes(parser.ReadAttributes());
            }
        }

        public ContentTypeHeader(string value) : this("Content-Type", value) { }

        public override string ToString() => GetType().Name + "(" + Value + ")";
    }
}
