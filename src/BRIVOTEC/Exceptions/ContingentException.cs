using System;

namespace BRIVOTEC.Exceptions {
	/// <summary>
	/// Contingent Exception
	/// </summary>
	public class ContingentException : Exception {
		/// <summary>
		/// Initializes a new instance of the ContingentException class.
		/// </summary>
		public ContingentException() : base() { }
		/// <summary>
		/// Initializes a new instance of the ContingentException class.
		/// </summary>
		/// <param name="message">The message.</param>
		public ContingentException(string message) : base(message) { }
		/// <summary>
		/// Initializes a new instance of the ContingentException class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="inner">The inner.</param>
		public ContingentException(string message, Exception inner) : base(message, inner) { }
	}
}
