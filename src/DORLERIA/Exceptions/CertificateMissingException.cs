/*
 * Exception type offering a parameterless constructor and one that takes only a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class CertificateMissingException : Exception
	{
		public CertificateMissingException() { }

		public CertificateMissingException(string message) : base(message) { }
	}
}
