using System;

namespace Common
{
    /// <summary>
    /// Fluent setters for a log message template; each returns the template it was given.
    /// </summary>
    public static class LogMessageExtensions
    {
        /// <summary>
        /// Without arguments the format is taken as it is, so braces in plain text stay.
        /// </summary>
        public static ILogMessageTemplate WithHeader(this ILogMessageTemplate log, string format, params object[] args)
        {
            log.Header = args == null || args.Length == 0 ? format : String.Format(format, args);
            return log;
        }

        /// <summary>
        /// Adds each object to the body; null and blank strings are skipped (see AddData).
        /// </summary>
        public static ILogMessageTemplate WithData(this ILogMessageTemplate log, params object[] data)
        {
            if (data != null)
            {
                foreach (var item in data)
                {
                    log.AddData(item);
                }
            }
            return log;
        }

        public static ILogMessageTemplate WithExceptionData(this ILogMessageTemplate log, Exception error)
        {
            log.AddData(error);
            return log;
        }

        /// <summary>
        /// Adds the public fields and properties of the object as text (see ObjectDebugFormatter).
        /// </summary>
        public static ILogMessageTemplate WithFormattedData(this ILogMessageTemplate log, object data)
        {
            log.AddData(ObjectDebugFormatter.ToDebugString(data));
            return log;
        }

        /// <summary>
        /// Adds the stack trace of the caller to the body.
        /// </summary>
        public static ILogMessageTemplate WithStackTrace(this ILogMessageTemplate log)
        {
            log.AddData(Log.GetStackTrace(2));
            return log;
        }

        public static ILogMessageTemplate WithSeverity(this ILogMessageTemplate log, LogSeverity severity)
        {
            log.Severity = severity;
            return log;
        }

        /// <summary>
        /// The source is the reporting object, the event code its type and method, e.g.
        /// "SqlSchemaInstaller.InstallObject".
        /// </summary>
        public static ILogMessageTemplate WithEventCode(this ILogMessageTemplate log, object source, string method)
        {
            log.Source = source?.ToString();
            log.EventCode = source?.GetType().Name + "." + method;
            return log;
        }
    }
}
