/*
 * Base detector: subclasses supply the display name, the version and Detect. Trace logs a debug
 * entry headed by the detector, left-aligned in a 30-character field. GetExecutable throws unless
 * overridden. GetProperty reads a public property by name through reflection.
 */
using System;
using System.Reflection;
using Common;

namespace Tools.SoftwareDetectors
{
    public abstract class SoftwareDetector : ISoftwareDetector
    {
        public abstract string DisplayName { get; }
        public abstract string Version { get; }

        public abstract bool Detect();

        protected void Trace(string message, params object[] data)
        {
            Log.CreateDebug()
                .WithHeader("[{0,-30}] {1}", this, message)
                .WithData(data)
                .Submit();
        }

        public virtual string GetExecutable(object argument) => throw new NotSupportedException($"E2067-02: detector [{this}] does not support executables.");

        public virtual object GetProperty(string key)
        {
            PropertyInfo property;
            // The name lookup is case-sensitive: "Version" returns the Version value, while
            // "version" finds nothing and throws E2067-03.
            property = GetType().GetProperty(key);

            if ((null == property) || (null == property.GetGetMethod()))
            {
                throw new NotSupportedException("E2067-03: " + $"detector [{this}] does not support property {key.Quote()}.");
            }

            return property.GetGetMethod().Invoke(this, new object[0]);
        }
    }
}
