/*
 * Walks every pairing of the store locations and store names listed by PfxChainValidator. Each
 * store is opened with the flags a subclass picks, and each of its certificates, sorted by
 * subject, goes to an overridable hook. Subclasses steer the walk through OnVisitStore, which can
 * skip a store, and OnVisitError, which sees failures; the base hooks visit all stores and ignore
 * errors.
 */
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Security;

namespace DRATAVEL.Setup.Abstract;

internal abstract class CertStoreConfiguratorAction : ConfiguratorAction
{
    /// <summary>
    /// Read-only by default, so a subclass that changes store contents must override this with a
    /// writable flag.
    /// </summary>
    protected virtual OpenFlags OpenFlags => OpenFlags.ReadOnly;

	protected void EnumerateStores()
    {
        foreach (StoreLocation location in PfxChainValidator.StoreLocations)
        {
            foreach (StoreName name in PfxChainValidator.StoreNames)
            {
                if (OnVisitStore(location, name))
                {
                    try
                    {
                        using (X509Store store = new X509Store(name, location))
                        {
                            store.Open(OpenFlags);
                            // OrderBy buffers the whole collection before the first certificate is
                            // visited, so a hook that removes certificates does not disturb the
                            // sequence being walked.
                            foreach (X509Certificate2 cert in store.Certificates.Cast<X509Certificate2>().OrderBy(c => c.Subject))
                            {
                                OnVisitCertificate(location, name, store, cert);
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        OnVisitError(location, name, error);
                    }
                }
            }
        }
    }

    protected virtual void OnVisitCertificate(StoreLocation location, StoreName name, X509Store store, X509Certificate2 cert)
    {
        // void
    }

    protected virtual bool OnVisitStore(StoreLocation location, StoreName name)
    {
        return true;
    }

    protected virtual void OnVisitError(StoreLocation location, StoreName name, Exception error)
    {
        // void
    }

}
