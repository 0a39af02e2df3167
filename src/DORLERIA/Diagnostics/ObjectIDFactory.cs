using System.Threading;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Provides the DORLERIACubeDriver baseclass for associated unique object identifiers
/// with assigned integral values.
/// </summary>
public class ObjectIDFactory
{
    /// <summary>
    /// Shared by all callers in the process, so identifiers are unique only for its lifetime.
    /// </summary>
    static int _seed;

    /// <summary>
    /// Return a unique integral value for an object.
    /// </summary>
    /// <returns>Returns a unique value within the scope of this assembly.</returns>
    public static int Allocate()
    {
        // Interlocked keeps values unique across threads; the first value is 1, and after
        // int.MaxValue it wraps to negative numbers.
        return Interlocked.Increment(ref _seed);
    }
}
