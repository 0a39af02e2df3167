/*
 * Raised for MIME header content that parses but is semantically invalid.
 */
using System;

namespace Serialization.MIME.Exceptions
{
    public class MimeHeaderSemanticException : Exception
    {
        public MimeHeaderSemanticException(string message)
            : base(message)
        {
        }
    }
}
