using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Base flag for security related trace.
/// </summary>
public class DORLERIASecurityTraceFlag
{
}

/// <summary>
/// Flag enables trace of certificate chain validation.
/// </summary>
public class DORLERIACertificateChainTraceFlag :
DORLERIASecurityTraceFlag
{
}

/// <summary>
/// Enables error reporting is a certificate chain is not trusted.
/// </summary>
public class DORLERIACertificateIgnoreCertStoreTraceFlag :
    DORLERIASecurityTraceFlag
{
}

/// <summary>
/// Flag enables extraction and trace of selected certificate attributes
/// </summary>
public class DORLERIACertificateSummaryTraceFlag :
    DORLERIASecurityTraceFlag
{
}
