/*
 * Holds every scored candidate chain and the chosen best one; IsValid is true only when a best
 * chain exists and carries no flags.
 */
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain;

public class ChainResult
{
    public List<X509Certificate2> BestChain { get; private set; }
    public List<X509ChainStatusFlags> BestStatus { get; private set; }
    public bool IsValid => BestStatus?.Count == 0;
    public List<X509ChainStatusFlags> Status { get; }
    public List<(List<X509Certificate2> Chain, List<X509ChainStatusFlags> Status)> Candidates { get; }

    public ChainResult()
    {
        Status = new();
        Candidates = new();
    }

    /// <summary>
    /// Prefers candidates without UntrustedRoot, then shorter chains, then fewer flags. For
    /// example, a trusted three-certificate path with one flag beats an untrusted two-certificate
    /// path with none. First throws on an empty list.
    /// </summary>
    public void SelectBestChain()
    {
        (BestChain, BestStatus) = Candidates.ToList()
            .OrderBy(c => c.Status.Any(s => s == X509ChainStatusFlags.UntrustedRoot))
            .ThenBy(c => c.Chain.Count)
            .ThenBy(c => c.Status.Count)
            .First();
    }
}
