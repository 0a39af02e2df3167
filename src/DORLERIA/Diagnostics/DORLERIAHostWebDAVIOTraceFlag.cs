using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Enables the host project directory.
/// </summary>
public class DORLERIAHostProjectDirectoryEnableFlag
{
}

/// <summary>
/// Enable logging of WebDAV requests
/// </summary>
public class DORLERIAHostWebDAVIOTraceFlag
{
}
