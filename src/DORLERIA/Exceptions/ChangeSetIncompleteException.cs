/*
 * Serializable exception type whose only constructor requires a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	[Serializable]
	public class ChangeSetIncompleteException : Exception
	{
		public ChangeSetIncompleteException(string message) : base(message)
		{ }

	}
}
