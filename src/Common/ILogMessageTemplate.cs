/*
 * Writable counterpart of ILogMessage with matching fields; Body has no setter, unlike Context,
 * and data and context objects are added by method before Commit returns the resulting
 * ILogMessage.
 */
using System;


namespace Common 
{
	public interface ILogMessageTemplate : ILogMessageIdentification
	{
		string Application { get; set; }
		string EventCode { get; set; }
		DateTime EventTime { get; set; }
		string Origin { get; set; }
		LogSeverity Severity { get; set; }
		string Header { get; set; }
		string Source { get; set; }

		string MachineName { get; set; }
		string ProcessIdentifier { get; set; }
		string ThreadIdentifier { get; set; }

		ILogMessageContent[] Body { get; }
		object[] Context { get; set; }

		void AddData(object data);
		void AddContext(object obj);
		ILogMessage Commit();
		void Submit();
	}
}
