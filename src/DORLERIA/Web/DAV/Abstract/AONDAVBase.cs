using System;
using System.Diagnostics;
using Common;

namespace DORLERIA.Web.DAV.Abstract
{
    /// <summary>
    /// Base class for DORLERIA.Web.DAV classes.  Provides a means of tracing
    /// information with as little overhead as possible when tracing is
    /// turned off.
    /// </summary>
    public abstract class AONDAVBase
    {
        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// The message and data are only formatted and submitted when the condition holds, so a
        /// disabled trace costs just the argument evaluation.
        /// </summary>
        protected void Trace(bool condition, String message, params Object[] data)
        {
            if (condition)
            {
                // The header pads this object's type name (from ToString) to 30 characters so
                // trace lines align.
                Common.Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                .Submit();
            }
        }
    }
}
