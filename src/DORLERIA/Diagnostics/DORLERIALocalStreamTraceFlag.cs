using Common;

namespace DORLERIA.Diagnostics
{
    /// <summary>
    /// A trace flag to capture LocalStream trace information.
    /// </summary>
    public class
        DORLERIALocalStreamTraceFlag
    {
    }

    /// <summary>
    /// Uniquely trace LocalStream Entry Requests.
    /// </summary>
    public class
        DORLERIALocalStreamEntryTraceFlag
        : DORLERIALocalStreamTraceFlag
    {
    }

    /// <summary>
    /// Uniquely trace LocalStream Insert request.
    /// </summary>
    public class
        DORLERIALocalStreamInsertTraceFlag
        : DORLERIALocalStreamTraceFlag
    {
    }

    /// <summary>
    /// Uniquely trace LocalStream Entry Events.
    /// </summary>
    public class
        DORLERIALocalStreamEntryEventsTraceFlag
        : DORLERIALocalStreamTraceFlag
    {
    }

    /// <summary>
    /// Uniquely trace LocalStream Repository Updates.
    /// </summary>
    public class
        DORLERIALocalStreamRepositoryTraceFlag
        : DORLERIALocalStreamTraceFlag
    {
    }
}
