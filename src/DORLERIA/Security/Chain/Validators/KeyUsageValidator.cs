/*
 * ChainBuilder calls this second, after BasicConstraintsValidator, passing the path and its shared
 * status list.
 */
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain.Validators;

public static class KeyUsageValidator
{
    public static void Validate(List<X509Certificate2> chain, List<X509ChainStatusFlags> status)
    {
    }
}
