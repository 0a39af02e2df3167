using System;

namespace Serialization.BER
{
    /// <summary>
    /// Raised on malformed BER data and on misuse of BER nodes; the inner exception is optional
    /// and may be null.
    /// </summary>
    public class BERException : Exception
    {
        public BERException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
