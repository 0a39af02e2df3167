/*
 * Base for log followers that carry a minimum severity and a print format, leaving delivery to
 * Submit in derived classes.
 */
namespace Common.Logging
{
    /// <summary>
    /// Simple log follower that only filters and formats.
    /// </summary>
    public abstract class LogFollower : ILogFollowerFormat, ILogFollowerFilter
    {
        public abstract void Submit(ILogMessage log, LogMessageSubmitOptions options);

        public LogSeverity MinimumSeverity { get; set; }

        public LogPrinterFormat Format { get; set; }

        /// <summary>
        /// A message at exactly MinimumSeverity is included.
        /// </summary>
        protected virtual bool IsIncluded(ILogMessage log, LogMessageSubmitOptions options)
        {
            return log.Severity >= MinimumSeverity;
        }
    }
}
