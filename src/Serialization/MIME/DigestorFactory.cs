/*
 * Maps a DKIM hash name and canonicalization name to a digestor, lowercasing both so that 'SHA256'
 * and 'Relaxed' match. Only sha256 with simple or relaxed yields a digestor. Every other pair
 * throws NotSupportedException, including the sha1 value used when hash is null.
 */
using System;
using Common;

namespace Serialization.MIME
{
    public static class DigestorFactory
    {
        /// <summary>
        /// Creates a DKIM Compliant digestor based on hash and canon, the default is sha1+simple
        /// </summary>
        public static Abstract.Digestor CreateDkimDigestor(string hash, string canon)
        {
            hash = hash?.ToLower() ?? "sha1";
            canon = canon?.ToLower() ?? "simple";
            // The digestor is named 'hash:canon', for example 'sha256:relaxed'.
            string name = hash + ":" + canon;
            if (hash == "sha256")
            {
                switch (canon)
                {
                    case "simple": return new Digestors.Sha256SimpleDigestor(name);
                    case "relaxed": return new Digestors.Sha256RelaxedDigestor(hash + ":" + canon);
                    default: throw new NotSupportedException($"E3101-08: MIME signature DKIM method {canon.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
                }
            }
            throw new NotSupportedException($"E3101-08: MIME signature DKIM algorithm {hash.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
        }
    }
}
