/*
 * Serializable exception type whose only constructor requires a message.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Exceptions
{
	[Serializable]
	public class InvalidFileNameException : Exception
	{
		public InvalidFileNameException(string message) : base(message) { }
	}
}
