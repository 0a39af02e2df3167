/*
 * Parses a Content-Transfer-Encoding value into a lowercase mechanism string, and offers
 * ready-made headers for base64, quoted-printable and 7bit.
 */
using Common;
using Common.Tokens;
using System;
using System.Text;

namespace Serialization.MIME.Headers
{
    /// <summary>
    /// Content-Transfer-Encoding = "base64" / "quoted-printable" / "7bit" / "8bit" / 
    /// "binary" / x-token
    /// </summary>
    public class ContentTransferEncodingHeader : InternetHeader
    {
        public const string Tag = "Content-Transfer-Encoding";

        public readonly string Mechanism;

        /// <summary>
        /// Each access builds a new header instance, so callers never share or alter a common one.
        /// </summary>
        public static ContentTransferEncodingHeader Base64TransferEncodingHeader
            => new ContentTransferEncodingHeader(Tag, "base64");

        public static ContentTransferEncodingHeader QuotedPrintableTransferEncodingHeader 
            => new ContentTransferEncodingHeader(Tag, "quoted-printable");

        public static ContentTransferEncodingHeader SevenBitTransferEncodingHeader 
            => new ContentTransferEncodingHeader(Tag, "7bit");


        public ContentTransferEncodingHeader(string key, string value)
            : base(key, value)
        {
            var parser = new HeaderParser(value, true);
            string token;
            string joint = string.Empty;
            // Every GeneralString token the parser yields is joined with no separator and then
            // lowercased, so Base64 becomes base64. If no token is read, Mechanism is the empty
            // string.
            while (parser.TryRead<GeneralString>(out token))
            {
                joint += token;
            }
            Mechanism = joint.ToLower();
        }

        public ContentTransferEncodingHeader(string value)
            : this("Content-Transfer-Encoding", value)
        {
        }
    }
}
