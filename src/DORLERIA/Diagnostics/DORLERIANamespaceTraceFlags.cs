using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Uniquely trace namespace.
/// </summary>
public class NamespaceTraceFlag
{
}

/// <summary>
/// Uniquely trace namespace state.
/// </summary>
public class NamespaceStateTraceFlag : NamespaceTraceFlag
{
}

/// <summary>
/// Uniquely trace namespace events.
/// </summary>
public class NamespaceEventsTraceFlag : NamespaceTraceFlag
{
}

/// <summary>
/// Uniquely trace namespace content IO.
/// </summary>
public class NamespaceContentIOTraceFlag : NamespaceTraceFlag
{
}

/// <summary>
/// Uniquely trace namespace stream transfer requests.
/// </summary>
public class NamespaceStreamTransferTraceFlag : NamespaceTraceFlag
{
}

/// <summary>
/// Uniquely trace namespace change sets.
/// </summary>
public class NamespaceChangeSetTraceFlag : NamespaceTraceFlag
{
}

/// <summary>
/// Uniquely trace namespace retention policies.
/// </summary>
public class NamespaceRetentionPolicyTraceFlag : NamespaceTraceFlag
{
}

/// <summary>
/// Uniquely trace namespace notifications.
/// </summary>
public class NamespaceNotificationsTraceFlag : NamespaceTraceFlag
{
}

/// <summary>
/// Uniquely trace namespace security warnings.
/// </summary>
public class NamespaceWarningsTraceFlag : NamespaceTraceFlag
{
}

/// <summary>
/// Disable namespace security warnings.
/// </summary>
public class DisableNamespaceSecurityWarningsTraceFlag
{
}
