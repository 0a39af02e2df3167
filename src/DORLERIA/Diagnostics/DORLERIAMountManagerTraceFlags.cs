namespace DORLERIA.Diagnostics;

/// <summary>
/// Enables verbose logging of mount management.
/// </summary>
public class DORLERIAMountVerboseTraceFlag
{
}

/// <summary>
/// Enables state and events of mount management.
/// </summary>
public class DORLERIAMountManagerEventsTraceFlag
{
}
