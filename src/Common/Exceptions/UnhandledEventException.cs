using System;

namespace Common.Exceptions
{
	/// <summary>
	/// Unhandled Event Exception
	/// </summary>
	public class UnhandledEventException : Exception
	{
		public UnhandledEventException(string message) : base(message) { }
	}
}
