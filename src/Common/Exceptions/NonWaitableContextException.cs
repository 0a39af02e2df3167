using System;

namespace Common.Exceptions
{
	/// <summary>
	/// This exception type is thown on a try to wrap a thread in something that cannot actually wait.
	/// </summary>
	public class NonWaitableContextException : Exception
	{
		public NonWaitableContextException(string message) : base(message)
		{
		}
	}
}
