using System;
using System.Linq;
using Common;
using DORLERIA.Diagnostics;
using Common.Data;

namespace DORLERIA.Database.Abstract
{
    /// <summary>
    /// All database class maintainers should attempt to derive from AONDBObject.
    /// </summary>
    public abstract class AONDBObject
    {
        protected static String[] EmptyPath = new String[0];
        
        #region Trace control
        /// <summary>
        /// Reports whether or not verbose reporting is active for this module.
        /// </summary>
        protected virtual Boolean Verbose => false;

        /// <summary>
        /// Reports whether or not details concerning SQL invocation are active for this module.
        /// </summary>
        protected virtual Boolean ShowSP => ClassTrace.IsTraceEnabled(typeof(AONDBSQLTraceFlag));

        /// <summary>
        /// Reports whether or not details concerning modifications to the database are active for this module.
        /// </summary>
        protected virtual Boolean ShowWrite => ClassTrace.IsTraceEnabled(typeof(AONDBWriteTraceFlag));

        /// <summary>
        /// Reports whether or not warnings should be reported for this module.
        /// </summary>
        protected virtual Boolean ShowWarnings => ClassTrace.IsTraceEnabled(typeof(AONDBWarningsTraceFlag));
        #endregion

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Throws ApplicationException with the E4184-01 prefix; a null message ends the text with
        /// a period instead of a colon and detail.
        /// </summary>
        protected static void Check(Boolean condition, String message = null)
        {
            if (!condition)
                throw new ApplicationException($"E4184-01: DORLERIA database assertion check failed" + (message==null?".":$": {message}"));
        }

        /// <summary>
        /// Unlike Check, this throws ArgumentException carrying only the given message, so callers
        /// can report bad input separately from internal assertion failures.
        /// </summary>
        protected static void CheckArgument(Boolean condition, String message)
        {
            if (!condition)
                throw new ArgumentException(message);
        }

        protected void Warning(Boolean condition, String message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// Shorthand for the severity overload at debug level.
        /// </summary>
        protected void Trace(Boolean condition, String message, params object[] data)
        {
            if (condition)
            {
                Trace(condition, Common.LogSeverity.debug, message, data);
            }
        }

        protected void Trace(Boolean condition, LogSeverity severity, String message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        protected void TraceSP(DbCommandContext db, Exception error = null) => TraceSP(false, db, error);

        /// <summary>
        /// Logging happens when the caller asks, when ShowSP is on, or whenever an error is passed,
        /// so failures are logged even with tracing off; errors log at error severity, others at
        /// debug.
        /// </summary>
        protected void TraceSP(Boolean condition, DbCommandContext db, Exception error = null, String suffix = null)
        {
            if (condition || ShowSP || error != null)
                Log.Create(error==null?LogSeverity.debug:LogSeverity.error).WithHeader("[{0,-30}] {1}", this, $"M4186-15: DORLERIA call {db.Command.CommandText.SQLIDQuote()}{(suffix==null?null:" "+suffix)}:").WithData(db.ToDebugString()).WithExceptionData(error).Submit();
        }

        /// <summary>
        /// Only rejects null; empty or malformed strings pass.
        /// </summary>
        public static Boolean ValidateCollectionURI(String argument)
        {
            return argument != null;
        }
    }
}
