/*
 * A To header, which is an address-list header. Its constructors take a value string or addresses,
 * with or without an explicit name, and default the name to To.
 */
using System.Collections.Generic;

namespace Serialization.MIME.Headers
{
    public class ToHeader : ParticipantHeader
    {
        public ToHeader(string key, string value) : base(key, value)
        {
        }

        public ToHeader(string key, IEnumerable<MimeMailAddress> arguments) : base(key, arguments)
        {
        }

        public ToHeader(params MimeMailAddress[] arguments) : base("To", arguments)
        {
        }

        public ToHeader(string value) : base("To", value)
        {
        }
    }
}
