using System;
using System.Security.Cryptography;

using Common;

using Security.Serialization;

namespace Security
{
    /// <summary>
    /// One instance travels through every nested scope's handlers, so flags set by an inner handler
    /// are seen by outer ones. Setting AllowTrust to true stops the outward dispatch.
    /// </summary>
    public class ValidationEventArgs : EventArgs
    {
        /// <summary>
        ///     Validation event code identifier (of revocation or issuer certificate).
        /// </summary>
        public ValidationEventCode Code;

        /// <summary>
        ///     When set to true the event has been handle and the key is explicitly reject.
        /// </summary>
        public bool Handled;

        /// <summary>
        ///     When true the key has been rejected.
        /// </summary>
        public bool Reject;

        /// <summary>
        ///     Verifiy if the key can be trust. If it's the case, the key is automatically imported.
        /// </summary>
        public bool AllowTrust { get; set; }

        /// <summary>
        ///     Verify if the key is self signed.
        /// </summary>
        public bool IsSelfSigned { get; set; }

        /// <summary>
        ///     Get the reference to the untrust X509 certificate.
        /// </summary>
        public ICertificate Certificate { get; set; }

        /// <summary>
        ///     Get the reference to the public key that must be trust.
        /// </summary>
        public Key Key { get; set; }
    }
}
