/*
 * Exception type whose single constructor takes a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class RepositoryConfigurationException : Exception
	{
		public RepositoryConfigurationException(string message) : base(message) { }
	}
}
