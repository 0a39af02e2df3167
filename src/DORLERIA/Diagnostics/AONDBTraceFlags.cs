using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// A trace flag to capture database related IO through
/// the IDBConnector and related objects.
/// </summary>
public class AONDBTraceFlag
{
}

/// <summary>
/// Flag indicating whether database SQL logging is enabled.
/// </summary>
public class AONDBSQLTraceFlag :
    AONDBTraceFlag
{
}

/// <summary>
/// Flag enables logging of database insert, update, and delete transactions.
/// </summary>
public class AONDBWriteTraceFlag :
    AONDBTraceFlag
{
}

/// <summary>
/// Flag enables logging of database read transactions.
/// </summary>
public class AONDBReadTraceFlag :
    AONDBTraceFlag
{
}

/// <summary>
/// Flag enables logging of database connection operations including
/// insert, update, delete, and select.
/// </summary>
public class AONDBIOTraceFlag :
    AONDBTraceFlag
{
}

/// <summary>
/// Flag enables logging of exceptional activities such as rereads due to new transactions.
/// </summary>
public class AONDBWarningsTraceFlag :
    AONDBTraceFlag
{
}
