using System;
using System.Globalization;

namespace Serialization.MIME
{
    /// <summary>
    /// Formats date-time values for mail headers (RFC 5322 date-time, in UTC).
    /// </summary>
    public class Rfc822DateTimeConverter
    {
        public string FormatDateTime(DateTime argument)
        {
            return argument.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss '+0000'", CultureInfo.InvariantCulture);
        }
    }
}
