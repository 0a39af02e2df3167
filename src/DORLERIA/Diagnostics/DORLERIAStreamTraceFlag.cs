using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// A base class for all stream trace flags. Marks DORLERIAStream class for
/// WARNING level tracing.
/// </summary>
public class DORLERIAStreamTraceFlag
{
}

/// <summary>
/// Debug parametrs that enables trace warning conditions.
/// </summary>
public class
    DORLERIAStreamWarningsTraceFlag
    : DORLERIAStreamTraceFlag
{
}

/// <summary>
/// Debug parameter that enables logging of stream e/i/o operations.
/// </summary>
public class
    DORLERIAStreamIOTraceFlag
    : DORLERIAStreamTraceFlag
{
}

/// <summary>
/// Debug parameter that enables logging of stream entry events.
/// </summary>
public class
    DORLERIAStreamEventsTraceFlag
    : DORLERIAStreamTraceFlag
{
}

/// <summary>
/// Debug parameter that enables logging of stream entry events.
/// </summary>
public class
    DORLERIAStreamStateTraceFlag
    : DORLERIAStreamTraceFlag
{
}

/// <summary>
/// Flag that enables locator trace capture.
/// </summary>
public class
    DORLERIAStreamLocatorTraceFlag
    : DORLERIAStreamTraceFlag
{
}

/// <summary>
/// Flag that captures locator serialization and deserialization.
/// </summary>
public class
    DORLERIAStreamLocatorSerializationTraceFlag
    : DORLERIAStreamLocatorTraceFlag
{
}
