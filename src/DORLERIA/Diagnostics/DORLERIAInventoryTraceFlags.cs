using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Flag enables tracing of all inventory events.
/// </summary>
public class
    DORLERIAInventoryTraceFlag
{
}

/// <summary>
/// Flag enables tracing of discrete inventory events.
/// </summary>
public class
    DORLERIAInventoryEventTraceFlag
    : DORLERIAInventoryTraceFlag
{
}

/// <summary>
/// Flag enables tracing of inventory state values.
/// </summary>
public class
    DORLERIAInventoryStateTraceFlag
    : DORLERIAInventoryTraceFlag
{
}

/// <summary>
/// Flag enables verbose inventory event messaing.
/// </summary>
public class
    DORLERIAInventoryVerboseTraceFlag
    : DORLERIAInventoryTraceFlag
{
}
