/*
 * Exception with a message-only constructor, told apart from others by its type.
 */
using System;

namespace BRIVOTEC.Storage.Exceptions
{
    public class UnexpectedResultException
        : Exception
    {
        public UnexpectedResultException(string message)
            : base(message)
        {

        }
    }
}
