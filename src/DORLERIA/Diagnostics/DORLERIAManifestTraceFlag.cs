using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Enables logging of manifest builder actions.
/// </summary>
public class DORLERIAManifestTraceFlag
{
}

/// <summary>
/// Basic verbose flag for manifest trace control
/// </summary>
public class
    DORLERIAManifestVerboseTraceFlag
    : DORLERIAManifestTraceFlag
{
}
