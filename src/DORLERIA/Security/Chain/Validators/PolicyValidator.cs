/*
 * ChainBuilder calls this fourth, passing the ChainPolicy along with the path and the shared
 * status list.
 */
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain.Validators;

internal class PolicyValidator
{
    internal static void Validate(List<X509Certificate2> chain, ChainPolicy policy, List<X509ChainStatusFlags> status)
    {
    }
}
