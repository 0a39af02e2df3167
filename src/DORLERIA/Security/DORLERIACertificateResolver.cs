/*
 * Resolves certificates for a user name by running a LookupContext search over a collection
 * manager, exposing its certificate manager and manifest cache to derived classes. Each Lookup
 * gets its own context, which is disposed once the search finishes.
 */
using System;
using System.Threading.Tasks;
using DORLERIA.Diagnostics;
using DORLERIA.Manifest;
using DORLERIA.Security.Data;
using Common;
using DORLERIA.Security.Resolver;

namespace DORLERIA.Security;

public class DORLERIACertificateResolver:ICertificateResolver
{
    protected ICertificateManager Certificates => Collections.Certificates;
    protected ICollectionManager  Collections { get; }
    protected IManifestCache      ManifestCache => Collections.ManifestCache;
    public DORLERIACertificateResolver(ICollectionManager collections)
    {
        Collections    = collections ?? throw new ArgumentNullException(nameof(collections));   
    }
    private enum RetrievalState
    {
        undefined,
        initial,
        inventory,
        certificates,
        contactmanager,
        domain,
        repository,
        exhausted
    }
    
    /// <summary>
    /// Warnings and tracking output appear when their own trace flag or the resolver's verbose flag
    /// is on.
    /// </summary>
    protected bool ShowWarnings      => Verbose || Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAWarningsTraceFlag));
    protected bool ShowTracking      => Verbose || Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAContactTrackingTraceFlag));
    protected bool Verbose           => Common.ClassTrace.IsTraceEnabled(typeof(DORLERIACertificateResolverTraceFlag));
    /// <summary>
    /// Throws ApplicationException with the given message, or a generic one when none is given, if
    /// condition is false.
    /// </summary>
    protected void Check(bool condition,string message = null)
    {
        if(!condition)
            throw new ApplicationException(message ?? "E4510-17: certificate resolver check.");
    }

    public async Task<CertificateLookupResult> Lookup(string username,CertificateLookupParameters clp = null)
    {
        using(LookupContext lx = new(Collections,username,clp))
            return await lx.Search();
    }
}
