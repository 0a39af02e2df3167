/*
 * Writes a network-severity log line for a security event, naming the argument's type and any
 * context, only when class tracing is enabled for this class.
 */
using Common;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// provides support for reporting events for CUBE.NET naked security programming interface.
    /// </summary>
    public static class CUBESecurityMonitor
    {
        private static bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(CUBESecurityMonitor));

        public static void Report(SecurityEventCode code, object argument, object? context = null)
        {
            // Only the argument's type name is logged, never its value, and the quoted code is
            // padded to at least 24 characters.
            if (ShowVerbose)
                Log.Create(LogSeverity.network)
                  .WithHeader(
                    "M4767-01: CUBE.NET security " + code.ToString().SQLIDQuote().PadRight(24) +
                    (argument != null ? $" object [{argument.GetType().Name}]": "") +
                    (context != null ? $" from [{context}]": "") + ":")
                  .Submit();

        }    
    }
}
