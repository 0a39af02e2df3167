using System;
using System.Collections.Generic;

namespace BRIVOTEC.Exceptions {
    /// <summary>
    /// Manifest Not Found Exception
    /// </summary>
    public class ManifestNotFoundException : AggregateException {
        /// <summary>
        /// Initializes a new instance of the ManifestNotFoundException class.
        /// </summary>
        public ManifestNotFoundException() : base() { }
        /// <summary>
        /// Initializes a new instance of the ManifestNotFoundException class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public ManifestNotFoundException(string message, IEnumerable<Exception> innerExceptions) : base(message, innerExceptions) { }
    }
}
