using System.Collections.Generic;
using Common;
using Security.Diagnostics;

namespace Security
{
	/// <summary>
	/// Provides monitoring for internal security operations.
	/// </summary>
	public static class SecurityMonitor
	{
		private static readonly HashSet<string> _already = new HashSet<string>();

		private static bool Verbose => ClassTrace.IsTraceEnabled(typeof(SecurityMonitorTraceFlag));

		public static void Report(string message)
		{
			// Nothing is logged or recorded when tracing is off.
			if (Verbose)
			{
				// Each distinct message is logged once per process; _already is a plain HashSet
				// with no lock and is never cleared.
				if (_already.Add(message))
				{
					Log.Network("{0}", message);
				}
			}
		}

		/// <summary>
		/// Report an access check decision.
		/// </summary>
		/// <param name="component">The component name.</param>
		/// <param name="username">The username.</param>
		/// <param name="privilege">The privilege set.</param>
		/// <param name="granted">If true, access has been granted.</param>
		public static void ReportAccessCheck(string component, string username, string privilege, bool granted)
		{
			if (Verbose)
			{
				// Denials are logged as errors with a stack trace; both kinds are logged only when
				// verbose tracing is on.
				Log.Create(granted ? LogSeverity.status : LogSeverity.error).WithHeader("M4914-08: {0,-10} {1,-30} {2} {3}", component, username, privilege, granted ? "granted" : "denied").WithStackTrace().Submit();
			}
		}
	}
}
