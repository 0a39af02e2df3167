using System;

using Common.Logging;

namespace Common
{
    /// <summary>
    /// Entry point for log messages. The Create factories return a message template to fill in
    /// and submit; the shortcuts create, format and submit a message at one severity.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Format used by followers whose own format and submit options are both Default.
        /// </summary>
        public static LogPrinterFormat DefaultFormat { get; set; }

        /// <summary>
        /// The minimum severity of the default log context: messages below it reach no follower.
        /// </summary>
        public static LogSeverity DefaultMinimumSeverity
        {
            get => LogContext.Default.MinimumSeverity;
            set => LogContext.Default.MinimumSeverity = value;
        }

        public static ILogMessageTemplate Create(LogSeverity severity)
        {
            return new BasicLogMessage { Severity = severity };
        }

        public static ILogMessageTemplate CreateDebug() => Create(LogSeverity.debug);

        public static ILogMessageTemplate CreateRestraint() => Create(LogSeverity.restraint);

        public static ILogMessageTemplate CreateStatus() => Create(LogSeverity.status);

        public static ILogMessageTemplate CreateHighlight() => Create(LogSeverity.highlight);

        public static ILogMessageTemplate CreateInformation() => Create(LogSeverity.information);

        public static ILogMessageTemplate CreateWarning() => Create(LogSeverity.warning);

        public static ILogMessageTemplate CreateError() => Create(LogSeverity.error);

        public static void Forward(string format, params object[] args) => Submit(LogSeverity.forward, format, args);

        public static void Trace(string format, params object[] args) => Submit(LogSeverity.debug, format, args);

        public static void Debug(string format, params object[] args) => Submit(LogSeverity.debug, format, args);

        public static void Restraint(string format, params object[] args) => Submit(LogSeverity.restraint, format, args);

        public static void Network(string format, params object[] args) => Submit(LogSeverity.network, format, args);

        public static void Highlight(string format, params object[] args) => Submit(LogSeverity.highlight, format, args);

        public static void Pimp(string format, params object[] args) => Submit(LogSeverity.pimp, format, args);

        public static void Information(string format, params object[] args) => Submit(LogSeverity.information, format, args);

        public static void Success(string format, params object[] args) => Submit(LogSeverity.success, format, args);

        public static void Warning(string format, params object[] args) => Submit(LogSeverity.warning, format, args);

        public static void Error(string format, params object[] args) => Submit(LogSeverity.error, format, args);

        /// <summary>
        /// The stack trace of the caller, as text for the data of a log message.
        /// </summary>
        public static string GetStackTrace()
        {
            return GetStackTrace(2);
        }

        /// <summary>
        /// Skips the given number of frames: GetStackTrace(1) starts with the method calling it.
        /// </summary>
        internal static string GetStackTrace(int skipframes)
        {
            return new System.Diagnostics.StackTrace(skipframes, true).ToString();
        }

        private static void Submit(LogSeverity severity, string format, object[] args)
        {
            Create(severity).WithHeader(format, args).Submit();
        }
    }
}
