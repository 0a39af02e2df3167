using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Basic flag enables Publisher diagnostic events.
/// The default Publisher trace flags have no effect outside of test
/// applications.
/// </summary>
public class
    DORLERIAPublisherTraceFlag
{
}


/// <summary>
/// Flag enables Publisher diagnostic events that track high level actions.
/// The default Publisher trace flags have no effect outside of test
/// applications.
/// </summary>
public class
    DORLERIAPublisherActionsTraceFlag
    : DORLERIAPublisherTraceFlag
{
}


/// <summary>
/// Flag enables Publisher diagnostic events that report warnings on
/// suspicious Publisher actions. The default Publisher trace flags
/// have no effect outside of test applications.
/// </summary>
public class
    DORLERIAPublisherWarningsTraceFlag
    : DORLERIAPublisherTraceFlag
{
}


/// <summary>
/// Flag enables Publisher diagnostic events that report detailed actions.
/// The default Publisher trace flags have no effect outside of test
/// applications.
/// </summary>
public class
    DORLERIAPublisherVerboseTraceFlag
    : DORLERIAPublisherTraceFlag
{
}

/// <summary>
/// Flag allows Publisher work around ManP partition load ordering issue.
/// </summary>
public class
    DORLERIAPublisherIgnoreInvalidChannelsTraceFlag
    : DORLERIAPublisherTraceFlag
{
}

/// <summary>
/// Flag allows Publisher work around CubeBuilder cube refernce issue.
/// </summary>
public class
    DORLERIADisableAdvertisementLocationsTraceFlag
{
}
