/*
 * Exception type that requires a message, optionally paired with the inner exception that caused
 * it.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class CertificateUnresolvedException : Exception
	{
		public CertificateUnresolvedException(string message) : base(message) { }

		public CertificateUnresolvedException(string message, Exception inner) : base(message, inner) { }

	}
}
