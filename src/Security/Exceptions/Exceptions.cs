using System;

namespace Security.Exceptions
{
    /// <summary>
    /// Thrown by GetCertificateClass for a repeated class constraint or an unparseable class name.
    /// </summary>
    public class CertificateFormatException : Exception
    {
        public CertificateFormatException(string message) : base(message)
        {
        }
    }


    /// <summary>
    /// exceptions related to trust issues, such as an implicit certificate that
    /// has an unknown root.
    /// </summary>
    public class CertificateTrustException : Exception
    {
        /// <summary>
        /// Leaves the default message of Exception.
        /// </summary>
        public CertificateTrustException()
        { }

        /// <summary>
        /// message to help explain what trust chain has failed.
        /// </summary>
        public CertificateTrustException(string message) : base(message)
        { }
    }


    /// <summary>
    /// thrown when there are issues with logical protocol structure.
    /// </summary>
    public class CryptogramException : Exception
    {
        /// <summary>
        /// message to help explain what goes wrong in the cryptogram.
        /// </summary>
        public CryptogramException(string message) : base(message)
        {
        }
    }


    internal class KeyStoreConfigurationException : Exception
    {
        public KeyStoreConfigurationException(string message) : base(message)
        {
        }
    }


    /// <summary>
    /// thrown when trying to assign a label to a key.
    /// </summary>
    public class KeyStoreDuplicateLabelException : Exception
    {
        public KeyStoreDuplicateLabelException(string message) : base(message)
        {
        }
    }


    /// <summary>
    /// common base class for key store exception.
    /// </summary>
    public abstract class KeyStoreException : Exception
    {
        /// <summary>
        /// Catching this type catches PrivateKeyUnavailableException, but not the other key store
        /// exceptions in this file, which derive from Exception directly.
        /// </summary>
        public KeyStoreException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }


    /// <summary>
    /// thrown when an operation is requested on a local private key (signing,
    /// or other operation), but the key itself has not been loaded.
    /// 
    /// this normally happens when a protection provider is unavailable.
    /// 
    /// </summary>
    public class PrivateKeyUnavailableException : KeyStoreException
    {
        public PrivateKeyUnavailableException(string message) : base(message)
        {
        }
    }


    internal class KeyStoreFormatException : Exception
    {
        /// <summary>
        /// inner is optional, so callers may wrap a cause or omit it.
        /// </summary>
        public KeyStoreFormatException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }


    /// <summary>
    /// thrown when a key did not previously exist in the store to perform the 
    /// operation on the store, such as updating it.
    /// </summary>
    public class KeyStoreLabelException : Exception
    {
        public KeyStoreLabelException(string message) : base(message)
        {
        }
    }


    /// <summary>
    /// thrown when a keystore cannot be opened normally.  for example, the
    /// SoftKeyStore, when object[0] is cannot, cannot be opened because
    /// the store file contains malformed XML, or the file is encrypted in a way
    /// such that it's not readable.
    /// </summary>
    public class KeyStoreOpenException : Exception
    {
        /// <summary>
        /// initialize with message.
        /// </summary>
        public KeyStoreOpenException(string message, Exception inner) : base(message, inner)
        {
        }
    }


    /// <summary>
    /// indictes that the operation is not allowed.
    /// </summary>
    public class KeyStorePermissionException : Exception
    {
        public KeyStorePermissionException(string message) : base(message)
        {
        }
    }

    internal class KeyStorePrivateKeyException : Exception
    {

        public KeyStorePrivateKeyException(string message) : base(message)
        {
        }
    }


    /// <summary>
    /// protection of a key was aebing held behind a master key, and the key
    /// is properly protected.
    /// </summary>
    public class KeyStoreProtectionException : Exception
    {
        public KeyStoreProtectionException(string message, Exception inner) : base(message, inner)
        {
        }
    }


    /// <summary>
    /// thrown when there is no access to the keystore.
    /// 
    /// for example the OpenSSL keystore is not available, the file is missing,
    /// or it cannot be read/write.
    /// </summary>
    public class KeyStoreUnavailableException : Exception
    {
        public KeyStoreUnavailableException(string message, Exception inner) : base(message, inner)
        {
        }
    }


    /// <summary>
    /// thrown when a keystore becomes unable to write due to oprtational errors.
    /// for example, running out of space.
    /// </summary>
    public class KeyStoreWritingException : Exception
    {
        public KeyStoreWritingException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }


    /// <summary>
    /// thrown when there is an error reading/writing a protection provider.
    /// the default implementation reads/writes .ini files.  errors will occur
    /// if there is a problem reading writing sharing or formatting the file.
    /// </summary>
    public class ProtectionException : Exception
    {
        /// <summary>
        /// create protection exception.
        /// </summary>
        public ProtectionException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }


    public class RemotePrincipalException : Exception
    {
        public RemotePrincipalException(string message, Exception inner=null) : base(message,inner)
        {
        }
    }


    /// <summary>
    /// authentication failure.
    /// </summary>
    internal class SecurityAuthenticationException : Exception
    {
        public SecurityAuthenticationException(string message) : base(message)
        {

        }
    }


    internal class SecurityFormatException : Exception
    {
        public SecurityFormatException(string message) : base(message)
        {

        }
    }


    /// <summary>
    /// Thrown for operations in the wrong lifecycle state, a handler rejecting constraints, and an
    /// invalid Accept signature.
    /// </summary>
    public class SecurityProtocolException : Exception
    {
        public SecurityProtocolException(string message) : base(message)
        {

        }
    }


    public class SecuritySerializationException : Exception
    {
        public SecuritySerializationException(string message) : base(message)
        {

        }
    }


    /// <summary>
    /// thrown when a signature verification has failed.
    /// </summary>
    internal class SecuritySignatureException : Exception
    {
        /// <summary>
        /// create exception.
        /// </summary>
        public SecuritySignatureException(string message) : base(message)
        {
        }

    }
}
