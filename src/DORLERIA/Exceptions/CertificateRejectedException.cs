/*
 * Exception type that can be built empty, from a message, or from a message plus the inner
 * exception that caused it.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class CertificateRejectedException : Exception
	{
		public CertificateRejectedException() { }

		public CertificateRejectedException(string message) : base(message) { }

		public CertificateRejectedException(string message, Exception inner) : base(message, inner) { }
	}
}
