/*
 * Exception that wraps an inner exception together with a message about database access.
 */
using System;
using Common;

namespace BRIVOTEC.Consensus.Exceptions;

internal class DatabaseAccessorException : System.Exception
{
    public DatabaseAccessorException(string message, Exception inner) : base(message, inner)
    {
    }
}
