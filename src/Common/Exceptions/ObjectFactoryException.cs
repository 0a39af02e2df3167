using System;

namespace Common.Exceptions
{
	/// <summary>
	/// An exception raised when an object cannot be constructed with the given source data.
	/// </summary>
	public class ObjectFactoryException : Exception
	{
		public ObjectFactoryException()
		{
		}
		
		public ObjectFactoryException(string message) : base(message)
		{
		}
		
		public ObjectFactoryException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
