namespace Common;

using System.Threading;

/// <summary>
/// Process-wide numbers that tell object instances apart in traces and ids.
/// </summary>
public static class ObjectNumberFactory
{
    static private int _last;

    /// <summary>
    /// The next number, 1 first, never the same twice (thread-safe).
    /// </summary>
    public static int GetNextID() => Interlocked.Increment(ref _last);

    /// <summary>
    /// The next number as text.
    /// </summary>
    public static string GetNextTag() => GetNextID().ToInvariantString();
}
