/*
 * MIME-Version header kept as raw text. The parameterless constructor produces version 1.0.
 */
using System;

namespace Serialization.MIME.Headers
{
    public class MIMEVersionHeader : InternetHeader
    {
        public MIMEVersionHeader(string key, string value) : base(key, value) { }

        public MIMEVersionHeader() : this("MIME-Version", "1.0") { }
    }
}
