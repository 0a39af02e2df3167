using Common;
using SQL2DB.Exceptions;

namespace SQL2DB.Diagnostics;

/// <summary>
/// Logs a failed condition with its stack trace
/// and throws a runtime check exception.
/// </summary>
static class RuntimeChecking
{
    /// <summary>
    /// Does nothing when the condition holds. A null message is replaced by a default, and the
    /// failure is logged with a stack trace before it throws.
    /// </summary>
    public static void Check(bool condition, string message = null)
    {
        if (!condition)
        {
            message = message ?? "E4193-12: condition check failed.";
            Log.CreateError().WithHeader(message).WithStackTrace().Submit();
            throw new RuntimeCheckException(message);
        }
    }
}
