/*
 * Exception type offering a parameterless constructor and a message-only one.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class RepositoryManifestException : Exception
	{
		public RepositoryManifestException() : base() { }

		public RepositoryManifestException(string message) : base(message) { }

	}
}
