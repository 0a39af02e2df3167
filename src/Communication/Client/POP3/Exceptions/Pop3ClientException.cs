/*
 * Exception type for POP3 client failures, with a message and an optional inner exception.
 */
using System;

namespace Communication.Client.POP3.Exceptions
{
    public class Pop3ClientException : Exception
    {
        public Pop3ClientException(string message, Exception inner = null)
        :   base(message, inner) { }
    }
}
