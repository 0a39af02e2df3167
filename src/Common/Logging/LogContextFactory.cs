namespace Common.Logging
{
    /// <summary>
    /// Convenience class to support construction of <see cref="LogContext"> instances.
    /// </summary>
    public static class LogContextFactory
    {
        /// <summary>
        /// Creates a simple non exclusive nested <see cref="LogContext">.
        /// </summary>
        public static LogContext CreateNestedContext(object context, bool exclusive = false)
        {
            // exclusive defaults to false. Passing true gives the same context as
            // CreateExclusiveContext.
            return new LogContext(exclusive, context);
        }

        /// <summary>
        /// Creates a exclusive <see cref="LogContext">, signaling to src targets using
        /// application-wide contexts that this submitter wants exclusive control over
        /// contexts.
        /// 
        /// Most -generally- this will cause any contexts such as the request/session
        /// contexts used in ASP.NET integration to be suppressed. Context information is 
        /// still added, but the application-wide super-context is not included
        /// in submitted messages.
        /// </summary>
        public static LogContext CreateExclusiveContext(object context)
        {
            // Same result as CreateNestedContext(context, true).
            return new LogContext(true, context);
        }
    }
}
