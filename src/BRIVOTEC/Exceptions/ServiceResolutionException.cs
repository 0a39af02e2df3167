using System;

namespace BRIVOTEC.Exceptions {
    /// <summary>
    /// Exception class for Service Resolution
    /// </summary>
    public class ServiceResolutionException : Exception {
        /// <summary>
        /// Initializes a new instance of the ServiceResolutionException class.
        /// </summary>
        public ServiceResolutionException() : base() { }
        /// <summary>
        /// Initializes a new instance of the ServiceResolutionException class.
        /// </summary>
        /// <param name="message">The message.</param>
        public ServiceResolutionException(string message) : base(message) { }
	}
}
