/*
 * Converts header text to and from RFC 2047 encoded words. Decode splits the input with one
 * regular expression, decodes each encoded word through GetText and copies plain characters and
 * most whitespace unchanged. Encode wraps the whole string in a single UTF-8 Base64 word. GetText
 * chooses the Base64 or quoted-printable transform from the encoding letter and reads the decoded
 * bytes with the named charset.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common;
using Serialization.MIME;
using Serialization.MIME.Transforms;

namespace Serialization.Encodings
{
    public class Rfc2047Encoding
    {
        /// <summary>
        /// Matches an encoded word, a whitespace run or a word run; any other character, such as
        /// punctuation, matches as a single plain character and is kept in decoded output.
        /// </summary>
        private static readonly Regex _ex =
                new Regex(@"(?<qsection>\=\?(?<charset>[^\?]+)\?(?<enc>[qQbB])\?(?<body>[^\?]*)\?\=)|(?<space>[\s]+)|(?<plain>[\w]+|.)");

        private static readonly Regex _reqseq = new Regex(@"[^A-Za-z0-9 ]+");

        public string Decode(string encoded)
        {
            int decodes = 0;

            bool lastEncoded = false;

            StringBuilder text = new StringBuilder();

            // Whitespace is kept, except between two adjacent encoded words, so "Ann =?utf-8?Q?B?="
            // decodes to "Ann B".
            foreach (var match in _ex.Matches(encoded).OfType<Match>())
            {
                if (match.Groups["qsection"].Success)
                {
                    string charset = match.Groups["charset"].Value;

                    string enc = match.Groups["enc"].Value;

                    string body = match.Groups["body"].Value;

                    // Underscores become spaces before decoding, for the B form as well as the Q
                    // form.
                    body = body.Replace("_", " ");

                    bool binary = enc.ToLower() == "b";

                    text.Append(this.GetText(body, charset, binary));

                    decodes++;

                    lastEncoded = true;
                }
                else if (match.Groups["plain"].Success)
                {
                    text.Append(match.Groups["plain"].Value);

                    lastEncoded = false;
                }
                else if (match.Groups["space"].Success)
                {
                    Match next = match.NextMatch();

                    // Whitespace after an encoded word is dropped only when the next match is also
                    // an encoded word, so "=?utf-8?Q?A?= =?utf-8?Q?B?=" decodes to "AB".
                    if (!(lastEncoded && next.Success && next.Groups["qsection"].Success))
                        text.Append(match.Value);
                }
            }

            // If nothing was decoded, the original string is returned, not the rebuilt copy.
            if (0 < decodes)
                return text.ToString();

            return encoded;
        }

        public string Encode(string plain)
        {
            string text;

            // "Ann Lee" is returned as it is, while "Ann-Lee" contains '-' and becomes one encoded
            // word, with no splitting by length.
            if (_reqseq.IsMatch(plain))
            {
                StringBuilder ew = new StringBuilder();

                ew.Append("=?utf-8?B?");

                ew.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)));

                ew.Append("?=");

                text = ew.ToString();
            }
            else
            {
                text = plain;
            }

            return text;
        }

        private string GetText(string text, string charset, bool binary)
        {
            Encoding encoding;

            try
            {
                // An unknown charset name throws here, and falling back to ASCII keeps decoding
                // going with a logged warning.
                encoding = Encoding.GetEncoding(charset);
            }
            catch (Exception ex)
            {
                encoding = Encoding.ASCII;

                Log.Warning("W2709-03: RFC-2047 charset {1} was not found, using default [{2}]:\n{3}", this, charset.Quote(QuoteFormat.SingleQuoteEscapeDuplicate), encoding, ex.ToSummaryString());
            }

            byte[] source;

            byte[] target;

            using (MemoryStream ms = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(ms, Encoding.ASCII, 512, true))
                {
                    sw.Write(text);

                    sw.Flush();

                    source = ms.ToArray();

                    // The buffer is sized from the encoded length plus 16, on the basis that
                    // Base64 and quoted-printable decoding both shrink their input.
                    target = new byte[source.Length + 16];
                }
            }

            IMimeTransferEncodingTransform dcdr;

            if (binary)
            {
                dcdr = new Base64DecodeTransform();
            }
            else
            {
                dcdr = new QuotedPrintableDecodeTransform();
            }

            int length, count;

            length = source.Length;

            count = target.Length;

            // length and count go in as the input size and the buffer size. The reader below
            // treats count as the number of decoded bytes, so the transform must leave it set to
            // that.
            dcdr.Transform(source, 0, ref length, target, 0, ref count, true);

            using (MemoryStream ms = new MemoryStream(target, 0, count))
            {
                using (StreamReader sr = new StreamReader(ms, encoding))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
