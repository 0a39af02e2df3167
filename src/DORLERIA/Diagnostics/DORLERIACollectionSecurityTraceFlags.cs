using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Parent flag for collection security trace; the events flag below does not derive from it.
/// </summary>
public class
    DORLERIACollectionSecurityTraceFlag
{
}

/// <summary>
/// Enable trace of events and activity specific to the collection security feature.
/// </summary>
public class DORLERIACollectionSecurityEventsTraceFlag
{
}
