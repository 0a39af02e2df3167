/*
 * Builds and scores every candidate chain for a leaf certificate. PathBuilder finds all paths to
 * self-signed certificates in the store, and ValidateChain collects status flags for each path.
 * ChainResult then picks the best path. When no path exists, only PartialChain is recorded in the
 * result's Status, BestChain stays null and IsValid is false.
 */
using DORLERIA.Security.Abstract;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain;

public class ChainBuilder
{
    private readonly ICertificateStore _store;
    private readonly PathBuilder _pathBuilder;
    private readonly RevocationChecker _revocationChecker;

    public ChainBuilder(ICertificateStore store)
    {
        _store = store;
        _pathBuilder = new PathBuilder(store);
        _revocationChecker = new RevocationChecker();
    }

    public ChainResult Build(X509Certificate2 leaf, ChainPolicy policy)
    {
        var result = new ChainResult();

        var paths = _pathBuilder.BuildPaths(leaf, policy);

        if (0 < paths.Count)
        {
            foreach (var path in paths)
            {
                var status = ValidateChain(path, policy);

                result.Candidates.Add((path, status));
            }

            result.SelectBestChain();
        }
        else
        {
            // SelectBestChain is not called on this branch because it needs at least one
            // candidate.
            result.Status.Add(X509ChainStatusFlags.PartialChain);
        }

        return result;
    }

    /// <summary>
    /// Every check appends to the same list, so a path's flag count is the sum across all checks,
    /// and an empty list means the path passed.
    /// </summary>
    private List<X509ChainStatusFlags> ValidateChain(List<X509Certificate2> chain, ChainPolicy policy)
    {
        var status = new List<X509ChainStatusFlags>();

        Validators.BasicConstraintsValidator.Validate(chain, status);
        Validators.KeyUsageValidator.Validate(chain, status);
        Validators.NameConstraintsValidator.Validate(chain, status);
        Validators.PolicyValidator.Validate(chain, policy, status);
        SignatureValidator.Validate(chain, status);

        // The last certificate is the self-signed end where PathBuilder stopped, and whether it is
        // trusted is decided only by the store.
        if (!_store.IsTrustedRoot(chain.Last()))
        {
            status.Add(X509ChainStatusFlags.UntrustedRoot);
        }

        if (policy.RevocationMode != RevocationMode.NoCheck)
        {
            _revocationChecker.Check(chain, policy, status);
        }

        return status;
    }
}
