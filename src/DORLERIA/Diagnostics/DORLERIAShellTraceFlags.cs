using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Enables trace of temporary file clean up operations.
/// </summary>
public class DORLERIAShellTraceFlag
{
}

/// <summary>
/// Enables reporting of automatic cleanup of expired temporary encryption key files.
/// </summary>
public class DORLERIAShellCleanupTraceFlag :
    DORLERIAShellTraceFlag
{
}
