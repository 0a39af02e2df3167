/*
 * Exception type offering a parameterless constructor and one taking a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class ManifestRegistrationException : Exception
	{
		public ManifestRegistrationException() : base() { }

		public ManifestRegistrationException(string message) : base(message) { }
	}
}
