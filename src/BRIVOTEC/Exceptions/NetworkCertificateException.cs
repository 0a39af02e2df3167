using System;

namespace BRIVOTEC.Exceptions {
    /// <summary>
    /// Network Certificate Exception class.
    /// </summary>
    public class NetworkCertificateException : Exception {
        /// <summary>
        /// Initializes a new instance of the NetworkCertificateException class.
        /// </summary>
        public NetworkCertificateException() : base() { }
        /// <summary>
        /// Initializes a new instance of the NetworkCertificateException class.
        /// </summary>
        /// <param name="message">The message.</param>
        public NetworkCertificateException(string message) : base(message) { }
        /// <summary>
        /// Initializes a new instance of the NetworkCertificateException class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public NetworkCertificateException(string message, Exception innerException) : base(message, innerException) { }
    }
}
