using System;
using Communication.Interfaces;

namespace Communication.Server.DAV
{
    /// <summary>
    /// A DAV request failing with an HTTP status, e.g. 404 for a missing object or 412 for an If
    /// header that does not hold.
    /// </summary>
    public class DAVException : Exception, IHttpExceptionStatus
    {
        public int Status { get; }

        public DAVException(int status, string message = null, Exception inner = null)
            : base(message ?? "DAV request failed with status " + status + ".", inner)
        {
            Status = status;
        }
    }
}
