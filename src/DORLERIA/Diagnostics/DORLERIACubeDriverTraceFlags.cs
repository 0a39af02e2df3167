using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Enables verbose trace of aggregation.
/// </summary>
public class DORLERIAAggregationVerboseTraceFlag
{
}

/// <summary>
/// Basic flag for namespace trace.
/// </summary>
public class DORLERIANamespaceTraceFlag
{
}

/// <summary>
/// Enables verbose namespace trace.
/// </summary>
public class DORLERIANamespaceVerboseTraceFlag : DORLERIANamespaceTraceFlag
{
}

/// <summary>
/// Enables trace of namespace setup.
/// </summary>
public class DORLERIANamespaceSetupTraceFlag : DORLERIANamespaceTraceFlag
{
}

/// <summary>
/// Enables trace of namespace notifications.
/// </summary>
public class DORLERIANamespaceNotificationsTraceFlag : DORLERIANamespaceTraceFlag
{
}

/// <summary>
/// Basic flag for repository trace.
/// </summary>
public class RepositoryTraceFlag
{
}

/// <summary>
/// Enables trace of repository IO.
/// </summary>
public class RepositoryIOTraceFlag : RepositoryTraceFlag
{
}

/// <summary>
/// Enables trace of repository session events.
/// </summary>
public class RepositorySessionEventsTraceFlag : RepositoryTraceFlag
{
}

/// <summary>
/// Enables trace of repository session state.
/// </summary>
public class RepositorySessionStateTraceFlag : RepositoryTraceFlag
{
}

/// <summary>
/// Enables verbose trace of repository monitoring.
/// </summary>
public class RepositoryMonitorVerboseTraceFlag : RepositoryTraceFlag
{
}

/// <summary>
/// Base class for stream content trace flags.
/// </summary>
public abstract class StreamContentTraceFlag
{
}

/// <summary>
/// Enables trace of stream content events.
/// </summary>
public class StreamContentEventsTraceFlag : StreamContentTraceFlag
{
}

/// <summary>
/// Enables trace of stream key management.
/// </summary>
public class StreamKeyManagerTraceFlag
{
}
