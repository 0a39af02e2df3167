/*
 * Serializable exception type; its parameterless constructor supplies a fixed coded message, and
 * the other constructor takes a custom message.
 */
using System;

namespace DORLERIA.Exceptions
{
	[Serializable]
	public class ChangeFrozenException : Exception
	{
		public ChangeFrozenException() : this("E2842-01: cannot modify a frozen changeset.")
		{ }

		public ChangeFrozenException(string message) : base(message)
		{ }
	}

}
