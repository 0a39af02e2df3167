/*
 * A schema error exception carrying a message and an optional inner exception.
 */
using System;

namespace Common.Data
{
    public class SqlSchemaException : Exception
    {
        public SqlSchemaException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}
