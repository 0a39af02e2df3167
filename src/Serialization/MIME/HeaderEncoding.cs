using Common;
using Serialization.Encodings;
using System.Linq;

namespace Serialization.MIME
{
    public static class HeaderEncoding
    {
        /// <summary>
        /// Encodes the display-name portion of en email address, the email address should not be encoded
        /// </summary>
        public static string EncodeDisplayName(string name)
        {
            // Any control or non-ASCII character makes the whole name get encoded. Pure printable
            // ASCII passes through unchanged.
            if(name.Any(c => ' ' > c || c >= 127))
            {
                name = new Rfc2047Encoding().Encode(name);
            }
            return name;
        }
    }
}
