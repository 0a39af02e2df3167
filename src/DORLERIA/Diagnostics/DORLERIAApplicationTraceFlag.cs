namespace DORLERIA.Diagnostics;

/// <summary>
/// Base type for the application-level flags below; enabling it is expected to cover its
/// subclasses.
/// </summary>
public class DORLERIAApplicationTraceFlag
{
    //--------------------------------------------------------------------------
    /// <summary>
    /// Construct an instance of this class
    /// </summary>
    public DORLERIAApplicationTraceFlag()
    {
    }
}
