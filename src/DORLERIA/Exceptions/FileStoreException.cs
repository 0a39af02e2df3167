/*
 * Exception type taking a message and an optional inner exception, null when omitted.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class FileStoreException : Exception
	{
		public FileStoreException(string message, Exception inner = null) : base(message, inner) { }

	}
}
