using Common;

namespace DORLERIA.Diagnostics;
/// <summary>
/// Controls trace for contact tracking operations
/// </summary>
public class DORLERIAContactTrackingTraceFlag
{
}
