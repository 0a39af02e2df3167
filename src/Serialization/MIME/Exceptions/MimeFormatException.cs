/*
 * Raised for malformed MIME input, with an optional inner exception for the cause.
 */
using System;

namespace Serialization.MIME.Exceptions
{
    public class MimeFormatException : Exception
    {
        public MimeFormatException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
