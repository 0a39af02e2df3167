using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Interfaces;
using Common;
using Common.Stateful;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Enables PFX security resource diagnostics
/// </summary>
public class PfxSecurityTraceFlag
{
}

/// <summary>
/// Enables overal security events
/// </summary>
public class PfxProtectionVerboseTraceFlag : 
    PfxSecurityTraceFlag
{
}
