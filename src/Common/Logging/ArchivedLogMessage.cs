using System;
using System.Linq;

namespace Common.Logging
{
    /// <summary>
    /// This class describes a log message restored from an archive.
    /// </summary>
    /// <remarks>
    /// Log message content is transmitted using Media Type values.  An log message represents 
    /// structured message content that makes up a log message body.  
    /// </remarks>
    internal class ArchivedLogMessage : ILogMessage
    {
        /// <summary>
        /// Plain settable properties, so a restored message can be filled field by field.
        /// </summary>
        public string Application { get; set; }

        public string Key { get; set; }

        public string EventCode { get; set; }

        public DateTime EventTime { get; set; }

        public string Origin { get; set; }

        public LogSeverity Severity { get; set; }

        public string Header { get; set; }

        public string Source { get; set; }

        public string MachineName { get; set; }

        public string ProcessIdentifier { get; set; }

        public string ThreadIdentifier { get; set; }

        public ILogMessageContent[] Body { get; set; }

        public object[] Context { get; set; }

        public long Sequence { get; set; }

        /// <summary>
        /// Body and Context start empty rather than null. The setters can still assign null later.
        /// </summary>
        public ArchivedLogMessage()
        {
            Body = new ILogMessageContent[0];
            Context = new object[0];
        }
    }
}
