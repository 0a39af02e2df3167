/*
 * Exception type whose single constructor requires a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class CollectionManifestNotFoundException : Exception
	{
		public CollectionManifestNotFoundException(string message) : base(message) { }
	}
}
