/*
 * Gives DAV classes conditional logging and a check helper. Trace and Warning submit a log entry
 * only when their condition holds, with a header made of this object's text padded to 30
 * characters and the message. Check throws an ApplicationException when its condition fails.
 */
using System;
using Communication.Server.DAV.Factory;
using Communication.Server.DAV.Data;
using Communication.Interfaces;
using Communication.Interfaces.DAV;
using Common;

namespace Communication.Server.DAV.Abstract
{
    public abstract class DAVObjectBase
    {
        protected void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader("[{0,-30}] {1}",this,message).WithData(data).Submit();
            }
        }
        protected void Trace(bool condition,string message,params object[] data)
        {
            if (condition)
            {
                // The debug overload forwards with debug severity, so the entry goes through the
                // same header format as the severity overload.
                Trace(condition, LogSeverity.debug, message, data);
            }
        }
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader("[{0,-30}] {1}",this,message).WithData(data).Submit();
            }
        }
        protected void Check(bool condition, string message=null)
        {
            if (!condition)
            {
                // A null message falls back to a generic DAV check error text.
                throw new ApplicationException(message ?? "M4327-14: DAV check error.");
            }
        }
    }
}
