/*
 * Holds small header types that add nothing to their bases. One is a generic header that keeps the
 * raw value. The Reply-To and Return-Path types get their identifier trimmed by
 * IdentificationHeader.
 */
namespace Serialization.MIME.Headers
{
    public class SomeInternetHeader : InternetHeader
    {
        public SomeInternetHeader(string key, string value)
            : base(key, value)
        {
        }
    }

    public class ReplyToIdentificationHeader : IdentificationHeader
    {
        public ReplyToIdentificationHeader(string key, string value)
            : base(key, value)
        {
        }
    }

    public class ReturnPathHeader : IdentificationHeader
    {
        public ReturnPathHeader(string key, string value)
            : base(key, value)
        {
        }
    }

}
