/*
 * Exception carrying only a message; DebugVerifier.Assert throws it when an assertion fails.
 */
using System;

namespace BRIVOTEC.Diagnostics
{
	public class VerificationException : Exception
	{
		public VerificationException(string message) : base(message)
		{
		}
	}
}
