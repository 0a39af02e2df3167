/*
 * From header built either from raw text or from mail addresses. The constructors without a key
 * use the name From, and all parsing is done by ParticipantHeader.
 */
using System.Collections.Generic;

namespace Serialization.MIME.Headers
{
    public class FromHeader : ParticipantHeader
    {
        public FromHeader(string key, string value)
            : base(key, value)
        {
        }

        public FromHeader(string key, IEnumerable<MimeMailAddress> arguments)
            : base(key, arguments)
        {
        }

        public FromHeader(params MimeMailAddress[] arguments)
            : base("From", arguments)
        {
        }

        public FromHeader(string value)
            : base("From", value)
        {
        }
    }
}
