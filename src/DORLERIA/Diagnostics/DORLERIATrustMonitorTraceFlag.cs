using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Controls trace for trust monitoring operations
/// </summary>
public class DORLERIATrustMonitorTraceFlag
{
}
