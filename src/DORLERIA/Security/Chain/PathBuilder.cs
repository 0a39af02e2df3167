/*
 * Finds every certificate path from a leaf up to a self-signed certificate by breadth-first search
 * over issuers taken from the store. Each queue item is a whole partial path. A path whose last
 * certificate has no issuers is dropped, and completed paths come out in non-decreasing length.
 */
using DORLERIA.Security.Abstract;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain;

public class PathBuilder
{
    private readonly ICertificateStore _store;

    public PathBuilder(ICertificateStore store)
    {
        _store = store;
    }

    public List<List<X509Certificate2>> BuildPaths(X509Certificate2 leaf, ChainPolicy policy)
    {
        var paths = new List<List<X509Certificate2>>();
        var queue = new Queue<List<X509Certificate2>>();

        queue.Enqueue(new List<X509Certificate2> { leaf });

        while (queue.Count > 0)
        {
            var path = queue.Dequeue();
            var current = path.Last();

            if (IsSelfSigned(current))
            {
                paths.Add(path);
                continue;
            }

            foreach (var issuer in _store.FindIssuers(current).ToList())
            {
                // Skipping certificates already on this path keeps issuer loops from extending a
                // path forever.
                if (!path.Contains(issuer)) // cycle-safety
                {
                    var newPath = new List<X509Certificate2>(path) { issuer };

                    queue.Enqueue(newPath);
                }
            }
        }

        return paths;
    }

    private bool IsSelfSigned(X509Certificate2 cert)
    {
        // Compares the subject and issuer strings only; no signature is checked here.
        return (cert.Subject == cert.Issuer);
    }
}
