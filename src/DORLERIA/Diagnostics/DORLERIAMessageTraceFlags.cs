using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Provides the baseclass for all message related trace flags.
/// </summary>
public class DORLERIAMessageTraceFlag
{
}

/// <summary>
/// Enables verbose message spooler trace.
/// </summary>
public class MessageSpoolerVerboseTraceFlag : DORLERIAMessageTraceFlag
{
}

/// <summary>
/// Enables message spooler event logging.
/// </summary>
public class MessageSpoolerEventsTraceFlag : DORLERIAMessageTraceFlag
{
}

/// <summary>
/// Enables message spooler state logging.
/// </summary>
public class MessageSpoolerStateTraceFlag : DORLERIAMessageTraceFlag
{
}

/// <summary>
/// Enables message channel search logging.
/// </summary>
public class MessageChannelSearchTraceFlag : DORLERIAMessageTraceFlag
{
}
