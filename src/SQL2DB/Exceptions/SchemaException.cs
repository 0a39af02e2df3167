/*
 * Client exception subtype for schema errors, passing its status, message and inner exception
 * straight to the base.
 */
using System;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Exceptions
{
    internal class SchemaException : ClientException
    {
        public SchemaException(DB_STATUS status, string message, Exception inner = null) : base(status, message, inner)
        {
        }
    }
}
