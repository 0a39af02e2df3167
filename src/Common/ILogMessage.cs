/*
 * Read-only log record with source, time, host, process, thread, severity, header, body and
 * context; only Sequence stays writable.
 */
using System;


namespace Common
{
	public interface ILogMessage : ILogMessageIdentification
	{
		string Application { get; }
		string Origin { get; }
		string EventCode { get; }
		DateTime EventTime { get; }
		string MachineName { get; }
		string ProcessIdentifier { get; }
		string ThreadIdentifier { get; }
		LogSeverity Severity { get; }
		string Source { get; }
		string Header { get; }
		ILogMessageContent[] Body { get; }
		object[] Context { get; }
		long Sequence { get; set; }
	}
}
