/*
 * Serializable exception type whose only constructor fills in a fixed coded message, so callers
 * cannot supply their own.
 */
using System;

namespace DORLERIA.Exceptions
{
	[Serializable]
	public class InvalidAttributeNameException : Exception
	{
		public InvalidAttributeNameException() : base("E2377-07: attribute name was malformed.") { }
	}
}
