/*
 * Exception type whose single constructor takes a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class HtmlContentException : Exception
	{
		public HtmlContentException(string message) : base(message) { }
	}
}
