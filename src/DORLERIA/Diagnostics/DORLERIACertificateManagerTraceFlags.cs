using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Flag enables trace of certificate processing.
/// </summary>
public class
    DORLERIACertificateManagerTraceFlag
{
    /// <summary>
    /// Constructs an instance of this class
    /// </summary>
    public DORLERIACertificateManagerTraceFlag()
    {
    }
}
