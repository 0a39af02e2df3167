/*
 * Visits each certificate of a chain together with the next one, its issuer in PathBuilder's
 * order; the last certificate is never visited as a subject.
 */
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain;

public class RevocationChecker
{
    public void Check(List<X509Certificate2> chain, ChainPolicy policy, List<X509ChainStatusFlags> status)
    {
        for (int i = 0; i < chain.Count - 1; i++)
        {
            var cert = chain[i];
            var issuer = chain[i + 1];
        }
    }
}
