/*
 * Exception type offering the three standard constructors: none, a message, or a message with
 * inner exception.
 */
using System;
using System.Security.Cryptography;

namespace DORLERIA.Extensions
{
	public class CryptogramRetrievalException : Exception
	{
		public CryptogramRetrievalException () {}
    public CryptogramRetrievalException (string message) : base (message) {}
    public CryptogramRetrievalException (string message, Exception inner) : base(message, inner) {}
	}
}
