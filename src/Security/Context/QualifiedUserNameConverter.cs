using Common;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Security.Context
{
    /// <summary>
    /// Pack and unpack identity utility.
    /// </summary>
    public static class QualifiedUserNameConverter
    {
        /// <summary>
        /// Accepts "name/ID" where the name is word characters or dots and the ID is digits and
        /// upper-case letters only. Example: "svc.node/AB12" gives CommonName "svc.node" and
        /// KeyIdentifier "AB12".
        /// </summary>
        private static readonly Regex QualifiedNameParser = new Regex(@"^([\w\.]+)/([0-9A-Z]+)$");

        /// <summary>
        /// Convert a qualified user-name to a signer reference.
        /// </summary>
        /// <param name="argument">input qualified user-name.</param>
        /// <returns>signer reference.</returns>
        public static SignerReference Parse(String argument)
        {
            Match match = QualifiedNameParser.Match(argument);
            // Lower-case IDs, extra slashes and surrounding spaces all fail here.
            if (!match.Success) throw new ArgumentException("E4509-25: argument was not a qualified username.");
            return new SignerReference()
            {
                CommonName = match.Groups[1].Value!,
                KeyIdentifier = match.Groups[2].Value,
                UserName = match.Value!,
            };
        }
    }
}
