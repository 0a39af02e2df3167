/*
 * Settings carried into path building and validation; ValidationTime is captured when the policy
 * object is created, not when a chain is built.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain;

public class ChainPolicy
{
    public RevocationMode RevocationMode { get; set; } = RevocationMode.Online;
    public TimeSpan UrlRetrievalTimeout { get; set; } = TimeSpan.FromSeconds(5);
    public DateTime ValidationTime { get; set; } = DateTime.UtcNow;
    public List<X509Certificate2> CustomTrustAnchors { get; } = new();
    public List<Oid> ApplicationPolicies { get; } = new();
}
