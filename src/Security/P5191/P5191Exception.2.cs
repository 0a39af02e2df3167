using System;

namespace Security.P5191
{
	/// <summary>
	/// Carries no error data of its own; the parameterless form has no message.
	/// </summary>
	public class P5191Exception : Exception
	{
		public P5191Exception() { }
		public P5191Exception(string message, Exception innerException) : base(message, innerException) { }
	}
}
