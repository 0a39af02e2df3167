using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Basic flag enables Replicator diagnostic events.
/// The default Replicator trace flags have no effect outside of test
/// applications.
/// </summary>
public class
    DORLERIAReplicatorTraceFlag
{
}


/// <summary>
/// Flag enables Replicator diagnostic state events.
/// The default Replicator trace flags have no effect outside of test
/// applications.
/// </summary>
public class
    DORLERIAReplicatorStateTraceFlag
    : DORLERIAReplicatorTraceFlag
{
}


/// <summary>
/// Flag enables Replicator diagnostic events that track higher level actions.
/// The default Replicator trace flags have no effect outside of test
/// applications.
/// </summary>
public class
    DORLERIAReplicatorEventsTraceFlag
    : DORLERIAReplicatorTraceFlag
{
}


/// <summary>
/// Flag enables Replicator diagnostic events that report warnings on
/// suspicious Replicator actions. The default Replicator trace flags
/// have no effect outside of test applications.
/// </summary>
public class
    DORLERIAReplicatorActionTraceFlag
    : DORLERIAReplicatorTraceFlag
{
}


/// <summary>
/// Flag enables Replicator diagnostic events that report detailed actions.
/// The default Replicator trace flags have no effect outside of test
/// applications.
/// </summary>
public class
    DORLERIAReplicatorManifestTraceFlag
    : DORLERIAReplicatorTraceFlag
{
}


/// <summary>
/// Flag enables reporting of replicator change set events.
/// </summary>
public class
    DORLERIAReplicatorChangeSetTraceFlag
    : DORLERIAReplicatorTraceFlag
{
}


/// <summary>
/// Flag enables reporting of replicator change set events.
/// </summary>
public class
    DORLERIAReplicatorAggregationTraceFlag
    : DORLERIAReplicatorTraceFlag
{
}
