namespace Security.Diagnostics
{
    /// <summary>
    ///   Marks class for trace of key stores.
    /// </summary>
    public class KeyStoreTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for verbose trace of key stores.
    /// </summary>
    public class KeyStoreVerboseTraceFlag : KeyStoreTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for warnings of key stores.
    /// </summary>
    public class KeyStoreWarningsTraceFlag : KeyStoreTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for trace of keys loaded from a catalog.
    /// </summary>
    public class KeyStoreLoadingTraceFlag : KeyStoreTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for trace of keys saved to a catalog.
    /// </summary>
    public class KeyStoreSavingTraceFlag : KeyStoreTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for trace of key exports.
    /// </summary>
    public class KeyStoreExportTraceFlag : KeyStoreTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for trace of key-store method contexts.
    /// </summary>
    public class KeyStoreMethodContextTraceFlag : KeyStoreTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for trace of the key-store catalog update queue.
    /// </summary>
    public class KeyStoreUpdateQueueTraceFlag : KeyStoreTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for verbose trace of key catalogs.
    /// </summary>
    public class KeyCatalogVerboseTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for warnings about private keys held without protection.
    /// </summary>
    public class UnprotectedPrivateKeyTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for the security audit log of access checks.
    /// </summary>
    public class SecurityMonitorTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for trace of authentication contexts.
    /// </summary>
    public class AuthenticationContextTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for warnings of ECIC certificates.
    /// </summary>
    public class EcicCertificateWarningsTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for trace of certificates accepted without a pending request.
    /// </summary>
    public class SpuriousCertificateAcceptTraceFlag
    {
    }

    /// <summary>
    ///   Marks class for trace of validation status.
    /// </summary>
    public class ValidationStatusTraceFlag
    {
    }
}
