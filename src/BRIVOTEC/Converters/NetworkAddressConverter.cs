using BRIVOTEC.Network;
using BRIVOTEC.Security;
using Common;
using System.Net;

namespace BRIVOTEC.Converters
{
    /// <summary>
    /// General purpose IPEndpoint converter class.
    /// </summary>
    public static class NetworkAddressConverter
    {
        /// <summary>
        /// Converts the specified string into IPEndpoint format.
        /// </summary>
        /// <param name="svalue"> The input string formatted as an IPv4 socket pair. </param>
        /// <param name="defaultport"> The default port, or undefined if none. </param>
        /// <param name="enabledns"> True if DNS name resolution is enabled; otherwise false. </param>
        /// <returns> The output IPEndpoint formated transcription. </returns>
        /// <exception cref="ArgumentNullException"> Thrown when one or more required arguments are null. </exception>
        /// <exception cref="ArgumentException"> Thrown when one or more arguments are invalid.</exception>
        public static IPEndPoint ParseIPEndPoint(string svalue, int? defaultport = null, bool enabledns = true)
        {
            // Whitespace-only input is reported as a null argument, not as a format error.
            if (string.IsNullOrWhiteSpace(svalue))
            {
                throw new ArgumentNullException(nameof(svalue));
            }

            // Only the first two colon-separated parts are used, so IPv6 literals are not parsed
            // as addresses here.
            var segments = svalue.Split(':', StringSplitOptions.None);
            // With a default port a bare host is enough; otherwise both host and port must be
            // present.
            var required = defaultport.HasValue ? 1 : 2;
            if (segments.Length < required)
            {
                throw new ArgumentException("E5175-38: TCPIP endpoint expected IP and port.");
            }

            if (!IPAddress.TryParse(segments[0], out var address))
            {
                if (enabledns)
                {
                    // Name resolution can block, and it takes the first returned address, which
                    // may be IPv4 or IPv6.
                    var entry = Dns.GetHostEntry(segments[0]);
                    if (entry != null && 0 < entry.AddressList.Length)
                    {
                        address = entry.AddressList.FirstOrDefault();
                    }
                    else
                    {
                        throw new ArgumentException("E5182-16: hostname " + segments[0].Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was unresolved.");
                    }
                }
                else
                {
                    throw new ArgumentException("E5175-38: malformed IP address.");
                }
            }

            int port;
            // An explicit port overrides the default. It is not range-checked here, so an invalid
            // value makes the IPEndPoint constructor throw.
            if (1 < segments.Length)
            {
                if (!int.TryParse(segments[1], out port))
                {
                    throw new ArgumentException("E5175-38: malformed port specification.");
                }
            }
            else if (defaultport.HasValue)
            {
                port = defaultport.Value;
            }
            else
            {
                throw new ArgumentException("E5175-38: missing port specification.");
            }

            return new IPEndPoint(address, port);
        }

        /// <summary>
        /// Converts the specified net address to its debug string.
        /// </summary>
        /// <param name="address"> The input net address. </param>
        /// <returns> The transcription. </returns>
        public static string ConvertToDebugString(this NetworkAddress address)
        {
            // The address string must be at least 8 characters long or Substring throws. For
            // example, "ABCDEFGHXY" becomes "ABC-DEF-GH".
            var sa = address.SAddress;
            return sa.Substring(0, 3) + "-" + sa.Substring(3, 3) + "-" + sa.Substring(6, 2);
        }

        /// <summary>
        /// Converts the specified network address to a display string format that
        /// is for human readability.
        /// </summary>
        /// <param name="address"> The address to format. </param>
        /// <returns> The display string. </returns>
        public static string ToDisplayString(this NetworkAddress address)
        {
            string name;
            // The name/key form is used only when both parts exist; otherwise the address's own
            // ToString is used.
            if (address.NetworkName != null && address.PublicKey != null)
            {
                name = address.NetworkName + "/" + address.PublicKey.KeyIdentifier?.To7String();
            }
            else
            {
                name = address.ToString();
            }
            return name;
        }
    }
}
