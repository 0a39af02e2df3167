using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Controls IO trace for all file system provider operations. This includes
/// both repository and local file system providers.
/// </summary>
public class AONFSPTraceFlag
{
    /// <summary>
    /// Constructs an instance of this class
    /// </summary>
    public AONFSPTraceFlag()
    {
    }
}

/// <summary>
/// Intended for diagnostic debugging of file system provider issues.
/// </summary>
public class
    AONFSPEventsTraceFlag
    : AONFSPTraceFlag
{
}

/// <summary>
/// Intended for diagnostic debugging of file system provider issues.
/// </summary>
public class
    AONFSPIOTraceFlag
    : AONFSPTraceFlag
{
}

/// <summary>
/// Intended for diagnostic debugging of file system provider issues.
/// </summary>
public class
    AONFSPVerboseTraceFlag
    : AONFSPTraceFlag
{
}
