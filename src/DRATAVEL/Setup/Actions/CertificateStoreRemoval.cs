/*
 * Deletes from each enumerated store every certificate whose hash string matches CertHashString,
 * counts the removals, and logs a warning instead of information when none matched.
 */
using DORLERIA.Security;
using Common;
using DRATAVEL.Setup.Abstract;
using System.Security.Cryptography.X509Certificates;

namespace DRATAVEL.Setup.Actions;


#pragma warning disable IDE0040
internal class CertificateStoreRemoval : CertStoreConfiguratorAction
{		
	public string? CertHashString { get; set; }
    public int NumberOfCertificatesRemoved { get; private set; }

    /// <summary>
    /// Write access is needed because OnVisitCertificate calls Remove on the open store.
    /// </summary>
    protected override OpenFlags OpenFlags => OpenFlags.ReadWrite;

    protected override Task ExecuteOverride()
    {
        // Reset so that a repeated run reports only its own removals.
        NumberOfCertificatesRemoved = 0;
        EnumerateStores();
        Trace(true, 0 < NumberOfCertificatesRemoved ? LogSeverity.information : LogSeverity.warning,
			$"M5025-03: removed {NumberOfCertificatesRemoved} certificate(s) from certstores.");
        return Task.FromResult(0);
    }

    protected override void OnVisitCertificate(StoreLocation location, StoreName name,
        X509Store store, X509Certificate2 cert)
    {
        // The comparison ignores case, so a hash given in upper or lower case matches either way;
        // a null CertHashString never matches, and nothing is removed.
        if (cert.GetCertHashString().Equals(CertHashString, StringComparison.InvariantCultureIgnoreCase))
        {
            Trace(true, $"M5025-03: removing {cert.Subject} ...");
            store.Remove(cert);
            NumberOfCertificatesRemoved++;
        }
    }
}
#pragma warning restore IDE0040
