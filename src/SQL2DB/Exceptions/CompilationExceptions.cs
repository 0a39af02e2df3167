/*
 * Two exception types for compilation and runtime checks: a plain internal check failure and a
 * status-carrying missing-procedure error.
 */
using System;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Exceptions
{
    internal class RuntimeCheckException : Exception
    {
        public RuntimeCheckException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Passes the status and optional inner exception to StatusException, which formats the
    /// message.
    /// </summary>
    public class ProcedureNotFoundException : StatusException
    {
        public ProcedureNotFoundException(DB_STATUS status, string message, Exception inner = null) : base(status, message, inner)
        {
        }
    }
}
