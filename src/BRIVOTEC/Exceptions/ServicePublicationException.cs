using System;

namespace BRIVOTEC.Exceptions {
	/// <summary>
	/// Exception meant when a network service publication fails.
	/// </summary>
	public class ServicePublicationException : Exception {
		/// <summary>
		/// Initializes a new instance of the ServicePublicationException class.
		/// </summary>
		public ServicePublicationException() : base() { }
		/// <summary>
		/// Initializes a new instance of the ServicePublicationException class.
		/// </summary>
		/// <param name="message">The message.</param>
		public ServicePublicationException(string message) : base(message) { }
	}
}
