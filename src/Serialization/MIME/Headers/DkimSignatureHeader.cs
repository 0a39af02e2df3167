/*
 * Parses a DKIM-Signature value entirely into tag attributes, then splits the a, c and h tags into
 * arrays lazily on first access. Algorithm and Canonicalization are read by position. For
 * a=rsa-sha256, SignatureAlgorithm is rsa and HashAlgorithm is sha256. For c=relaxed/simple,
 * HeaderCanon is relaxed and BodyCanon is simple.
 */
using System;
using System.Linq;

namespace Serialization.MIME.Headers
{
    public class DkimSignatureHeader : InternetHeaderWithAttributes
    {
        #region Properties
        public string[] Algorithm => _algorithm.Value;
        public string[] Canonicalization => _canons.Value;
        public string[] HeaderNames => _fields.Value;

        public string? SignatureAlgorithm => Algorithm.FirstOrDefault();
        public string? HashAlgorithm => Algorithm.Skip(1).FirstOrDefault();
        public string HeaderCanon => Canonicalization.FirstOrDefault() ?? "simple";
        /// <summary>
        /// A missing c tag, or one with only a header part such as c=relaxed, falls back to simple
        /// for the missing body part.
        /// </summary>
        public string BodyCanon => Canonicalization.Skip(1).FirstOrDefault() ?? "simple";
        #endregion

        private readonly Lazy<string[]> _algorithm;
        private readonly Lazy<string[]> _canons;
        private readonly Lazy<string[]> _fields;

        public DkimSignatureHeader(string key, string value) : base(key, value)
        {
            this.SetAttributes(new HeaderParser(value, true).ReadAttributes());

            _algorithm = new Lazy<string[]>(() => ValidateSeparated("a", '-'));
            _canons = new Lazy<string[]>(() => ValidateSeparated("c", '/'));
            _fields = new Lazy<string[]>(() => ValidateSeparated("h", ':'));
        }

        public override string ToString()
        {
            return GetType().Name + "(" + this.Attributes["d"] + ":" + this.Attributes["s"] + ")";
        }

        /// <summary>
        /// A missing tag yields an empty array, so the positional properties become null or fall
        /// back to simple. The split does no trimming.
        /// </summary>
        string[] ValidateSeparated(string attribute, char separator)
        {
            string value = this.Attributes[attribute];
            if (value != null)
            {
                return value.Split(separator);
            }
            else
            {
                return Array.Empty<string>();
            }
        }
    }
}
