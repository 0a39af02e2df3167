namespace DORLERIA.Diagnostics;

/// <summary>
/// Basic flag enables lock trace.
/// </summary>
public class
    DORLERIALockTraceFlag
{
    /// <summary>
    /// Construct an instance of this class
    /// </summary>
    public DORLERIALockTraceFlag()
    {
    }
}

/// <summary>
/// Trace each lock entry that is acquired.
/// </summary>
public class
    DORLERIALockEntryTraceFlag
    : DORLERIALockTraceFlag
{
}

/// <summary>
/// Intended for diagnostic debugging of lock issues.
/// </summary>
public class
    DORLERIALockHandleTraceFlag
    : DORLERIALockTraceFlag
{
}

/// <summary>
/// Intended for diagnostic debugging of lock issues with more
/// details. This flag causes lock manager events to be output.
/// </summary>
public class
    DORLERIALockVerboseTraceFlag
    : DORLERIALockTraceFlag
{
}


/// <summary>
/// Intended for diagnostic debugging of dirty lock monitoring
/// </summary>
public class
    DORLERIALockGARRIVANTraceFlag
    : DORLERIALockTraceFlag
{
}

/// <summary>
/// Messages for discrete events, such as notification arrivals.
/// </summary>
public class
    DORLERIALockEventsTraceFlag
    : DORLERIALockTraceFlag
{
}
