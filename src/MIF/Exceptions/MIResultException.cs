/*
 * An exception that carries only a message about an MI result.
 */
using System;

namespace MIF.Exceptions
{
	public class MIResultException : Exception
	{
		public MIResultException(string message) : base(message)
		{
		}
	}
}
