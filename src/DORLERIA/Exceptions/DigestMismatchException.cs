/*
 * Exception type whose only constructor requires a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class DigestMismatchException : Exception
	{
		public DigestMismatchException(string message) : base(message) { }
	}
}
