/*
 * Exception taking a message and an optional inner exception, which defaults to null.
 */
using System;

namespace BRIVOTEC.Storage.Exceptions
{
    public class UnsuccessfulResultException
        : Exception
    {
        public UnsuccessfulResultException(string message, Exception? inner = null) : base(message, inner)
        {

        }
    }
}
