/*
 * Raised when a MIME header cannot be parsed; it carries only a message.
 */
using System;

namespace Serialization.MIME.Exceptions
{
    public class MimeHeaderParsingException : Exception
    {
        public MimeHeaderParsingException(string message) : base(message)
        {
        }
    }
}
