using System;
using Common;
using System.Runtime.Serialization;

namespace Security.P5191
{
	/// <summary>
	/// The serialization constructor is kept so the exception can round-trip through formatters
	/// that need it.
	/// </summary>
	[Serializable]
	public class P5191Exception : Exception
	{
		/// <summary>
		/// Serialization constructor.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected P5191Exception(SerializationInfo info, StreamingContext context) : base(info, context) { }	// serialization ctor

		/// <summary>
		/// Initializes a new instance with defaults.
		/// </summary>
		public P5191Exception() : base() { }	// ctor

		/// <summary>
		/// Initializes a new instance with the specified message.
		/// </summary>
		public P5191Exception(String message) : base(message) { }	// ctor

		/// <summary>
		/// Initializes a new instance with the specified message and inner exception.
		/// </summary>
		public P5191Exception(String message, Exception inner) : base(message, inner) { }	// ctor
	}	// class P5191Exception
}	// namespace Security.P5191
