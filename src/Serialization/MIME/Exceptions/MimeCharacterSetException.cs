/*
 * Raised for MIME character set problems; it carries only a message.
 */
using System;

namespace Serialization.MIME.Exceptions
{
    public class MimeCharacterSetException : Exception
    {
        public MimeCharacterSetException(string message) : base(message)
        {
        }
    }
}
