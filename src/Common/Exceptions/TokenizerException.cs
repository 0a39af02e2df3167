using System;

namespace Common.Exceptions
{
	/// <summary>
	/// Tokenizing Exception
	/// </summary>
	public class TokenizerException : Exception
	{
		public TokenizerException(String message) : base(message) { }
	}
}
