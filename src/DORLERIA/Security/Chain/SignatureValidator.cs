/*
 * Checks each certificate's signature against the next certificate in the chain and adds one
 * NotSignatureValid per failing link. A single-certificate chain gets no check.
 */
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

public static class SignatureValidator
{
    public static void Validate(List<X509Certificate2> chain, List<X509ChainStatusFlags> status)
    {
        for (int i = 0; i < chain.Count - 1; i++)
        {
            var cert = chain[i];
            var issuer = chain[i + 1];

            try
            {
                if (!X509SignatureValidator.CheckSignature(cert, issuer))
                {
                    status.Add(X509ChainStatusFlags.NotSignatureValid);
                }
            }
            catch
            {
                // An exception counts as a failed check, so bad input yields a flag instead of
                // aborting validation.
                status.Add(X509ChainStatusFlags.NotSignatureValid);
            }
        }
    }
}
