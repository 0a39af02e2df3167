using System;

namespace Common.Exceptions
{
	/// <summary>
	/// An exception raised when a serialization type reader cannot produce a complete 
	/// collection of needed type serialization services.
	/// </summary>
    public class SerializationTypeCollectionException : Exception
    {
	    public SerializationTypeCollectionException(string message, Exception inner = null) : 
		    base(message, inner) { }
    }
}
