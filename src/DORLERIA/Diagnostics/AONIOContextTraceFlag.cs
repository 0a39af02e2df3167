using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Extended trace to capture IO context and state changes.
/// </summary>
public class AONIOContextTraceFlag
    : DORLERIAStreamTraceFlag
{
}
