using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Flag enables trace of certificate resolution operations.
/// </summary>
public class
    DORLERIACertificateResolverTraceFlag
{
    /// <summary>
    /// Constructs an instance of this class
    /// </summary>
    public DORLERIACertificateResolverTraceFlag()
    {
    }
}

/// <summary>
/// Flag indicates whether certificate issue and revocation events
/// are reported.
/// </summary>
public class
    DORLERIACertificateResolverWarningsTraceFlag
    : DORLERIACertificateResolverTraceFlag
{
}

/// <summary>
/// Flag indicates whether certificate issue and revocation events
/// are reported.
/// </summary>
public class
    DORLERIACertificateResolverEventsTraceFlag
{
}
