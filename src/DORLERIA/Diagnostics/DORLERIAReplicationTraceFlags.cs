/*
 * Empty marker classes naming replication verbose, summary and task trace switches.
 */
using Common;

namespace DORLERIA.Diagnostics;

public class
    DORLERIAReplicationVerboseTraceFlag
{
}


public class
    DORLERIAReplicationSummaryTraceFlag
{
}


public class
    DORLERIAReplicationTaskTraceFlag
{
}
