using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Controls IO trace for repository fie accessors.
/// </summary>
public class
    DORLERIAFileAccessorTraceFlag
{
}

/// <summary>
/// Intended for diagnostic debugging of file accessor issues.
/// </summary>
public class
    DORLERIAFileAccessorEventsTraceFlag
    : DORLERIAFileAccessorTraceFlag
{
}

/// <summary>
/// Intended for diagnostic debugging of file accessor issues.
/// </summary>
public class
    DORLERIAFileAccessorVerboseTraceFlag
    : DORLERIAFileAccessorTraceFlag
{
}
