using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Controls IO trace for all repository related IO operations.
/// </summary>
public class
    DORLERIARepositoryDriverTraceFlag
{
}

/// <summary>
/// Intended for diagnostic debugging of I/O issues.
/// </summary>
public class
    DORLERIARepositoryIODriverTraceFlag
    : DORLERIARepositoryDriverTraceFlag
{
}

/// <summary>
/// Intended for diagnostic debugging of I/O issues.
/// </summary>
public class
    DORLERIARepositoryWriterTraceFlag
    : DORLERIAStreamTraceFlag
{
}

/// <summary>
/// Intended for diagnostic debugging of I/O issues.
/// </summary>
public class
    DORLERIARepositoryIOTraceFlag
    : DORLERIAStreamTraceFlag
{
}

/// <summary>
/// Flag controls events that record repository data movement for diagnostic purposes.
/// </summary>
public class
    DORLERIARepositoryWriterDataTraceFlag
    : DORLERIARepositoryWriterTraceFlag
{
}
