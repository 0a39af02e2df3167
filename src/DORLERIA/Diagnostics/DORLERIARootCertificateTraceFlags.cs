using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Flag indicates whether root certificate resolution state
/// is traced in verbose mode.
/// </summary>
public class
    DORLERIARootCertificateVerboseTraceFlag
{
}

/// <summary>
/// Flag indicates whether root certificate resolution
/// events are reported.
/// </summary>
public class
    DORLERIARootCertificateEventsTraceFlag
{
}
