/*
 * Exception type whose only constructor requires a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class CertificateRequestException : Exception
	{
		public CertificateRequestException(string message) : base(message) { }
	}
}
