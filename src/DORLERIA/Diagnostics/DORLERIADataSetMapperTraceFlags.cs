using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Control the diagnostic output that displays events and severe error conditions
/// for all objects that use the <see cref="Serialization.DataSetMapper{T}"/> class.
/// </summary>
public class
    DataSetMapperSummaryTraceFlag
{
}


/// <summary>
/// Control the diagnostic output that displays events and severe error conditions
/// for all objects that use the <see cref="Serialization.DataSetMapper{T}"/> class.
/// </summary>
public class
    DataSetMapperEventsTraceFlag
{
}


/// <summary>
/// Control the diagnostic output that monitors modifications to the
/// DataSetMapper data set.
/// </summary>
public class
    DataSetMapperModificationsTraceFlag
{
}
