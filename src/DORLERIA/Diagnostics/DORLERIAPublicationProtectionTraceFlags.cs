using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Basic flag enables publication protection trace.
/// </summary>
public class
    DORLERIAPublicationProtectionTraceFlag
{
}


/// <summary>
/// Flag indicates whether publication protection key exchanges
/// are traced in verbose mode.
/// </summary>
public class
    DORLERIAPublicationProtectionVerboseTraceFlag
    : DORLERIAPublicationProtectionTraceFlag
{
}


/// <summary>
/// Flag indicates whether publication protection key exchange events
/// are is tracked.
/// </summary>
public class
    DORLERIAPublicationProtectionEventsTraceFlag
    : DORLERIAPublicationProtectionTraceFlag
{
}
