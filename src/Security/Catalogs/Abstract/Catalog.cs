/*
 * Base for key-record catalogs: derived classes supply reading, updating, deleting and committing,
 * and they get a lock object plus trace helpers that log only in DEBUG or VERBOSE builds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Common;
using Security.Interfaces;
using Security.Interfaces.Catalogs;

namespace Security.Catalogs.Abstract
{
    public abstract class Catalog : ICatalog
    {
        public abstract IEnumerable<CatalogKeyRecord> Read();
        public abstract void Update(CatalogKeyRecord record);
        public abstract void Delete(byte[] keyid);
        public abstract void Commit();

        protected object SyncRoot { get; }

        public Catalog()
        {
            SyncRoot = new object();
        }

        /// <summary>
        /// Virtual so that a catalog can force or suppress verbose tracing; by default it follows
        /// the key-catalog verbose trace flag.
        /// </summary>
        protected virtual bool ShowVerbose =>
            ClassTrace.IsTraceEnabled(typeof(Security.Diagnostics.KeyCatalogVerboseTraceFlag));

        /// <summary>
        /// The type name plus the hash code as eight hex digits (42 gives 0000002A), which tells
        /// catalog instances apart in logs.
        /// </summary>
        protected string DebugPrefix => $"{GetType().Name}({GetHashCode().ToString("X8")})";

        /// <summary>
        /// Without DEBUG, the compiler drops the whole call, including the evaluation of its
        /// arguments.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if(condition)
            {
                Log.CreateDebug()
                   .WithHeader("[{0,-30}] {1}", new object[] { DebugPrefix, message })
                   .WithData(data)
                   .Submit();
            }
        }

        [Conditional("DEBUG")]
        protected void Trace(string message, params object[] data)
        {
        }

        [Conditional("VERBOSE")]
        protected void TraceProtection(string format, params object[] args)
        {
            Log.Debug(format, args);
        }
    }
}
