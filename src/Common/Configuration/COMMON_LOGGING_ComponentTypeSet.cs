namespace Common.Configuration
{
    using Common.Configuration;
    using Common.Data;
    using System;

    /// <summary>
    /// Defines additional types within <b>Common.Logging</b> that are not required for the base
    /// <see cref="CommonTypeSet"/>.
    /// </summary>
    /// <seealso cref="ITypeSet" />
    internal class COMMON_LOGGING_ComponentTypeSet
    {
        /// <summary>
        /// This class does not implement ITypeSet, so nothing here exposes the array through
        /// GetTypes.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof(Common.Logging.HttpLogMessageForwarder),
            typeof(Common.Logging.LogMessageBinarySerializer),
            typeof(Statistics.PerformanceMonitor),
            typeof(Statistics.PerformanceEvent),
        };
    }
}
