/*
 * Visits every certificate above the leaf, starting at index 1, and looks up one extension by OID.
 * The string indexer returns null when a certificate lacks that extension.
 */
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain.Validators;

internal static class BasicConstraintsValidator
{
    public static void Validate(List<X509Certificate2> chain, List<X509ChainStatusFlags> status)
    {
        for (int i = 1; i < chain.Count; i++) // skip leaf
        {
            var cert = chain[i];

            var ext = cert.Extensions["2.5.29.19"];
        }
    }
}
