namespace DORLERIA.Diagnostics
{
    /// <summary>
    /// Trace namespace IO.
    /// </summary>
    public class DORLERIANamespaceIOTraceFlag
    { }

    /// <summary>
    /// Trace events that signify normal activity.
    /// </summary>
    public class DORLERIANamespaceEventsTraceFlag
    {
    }

    /// <summary>
    /// Trace warnings concerning state conflicts.
    /// </summary>
    public class DORLERIANamespaceWarningsTraceFlag
    {
    }

    /// <summary>
    /// Diagnostic flag for repository asynchronous task monitoring,
    /// </summary>
    public class DORLERIARepositoryTaskVerboseTraceFlag
    {
    }

    /// <summary>
    /// Diagnostic flag for repository asynchronous task monitoring,
    /// </summary>
    public class DORLERIARepositoryDownloadTraceFlag
    {
    }

    /// <summary>
    /// Standalone developer flag with no base type, enabled on its own.
    /// </summary>
    public class DORLERIADeveloper5015
    { 
    }
}
