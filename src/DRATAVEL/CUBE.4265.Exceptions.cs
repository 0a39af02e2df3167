/*
 * Defines the exception types this program throws for failures with tickets, attachments,
 * signatures, backups, content, configuration, connections, the database, storage, transactions
 * and data elements. Most derive directly from Exception and only pass a message and, where
 * offered, an inner exception to the base constructor. Five of them (access, client,
 * configuration, database and signature) derive instead from the abstract CubeException, which
 * adds an ErrorStatusCode that callers can read after catching. That code stays Unspecified unless
 * the constructor used supplies one.
 */
using DRATAVEL.Data;
using System;

namespace DRATAVEL
{
    namespace Exceptions
    {
        public class AccessTicketException : Exception
        {
            /// <summary>
            /// The inner exception defaults to null, so callers may pass only a message.
            /// </summary>
            public AccessTicketException(string message, Exception inner = null) : base(message, inner) { }
        }

        /// <summary>
        /// Exception class for attachment access exceptions -- failed to read or insert attchment...
        /// </summary>
        public class AttachmentAccessException : Exception
        {
            public AttachmentAccessException() { }
            public AttachmentAccessException(string message) : base(message) { }
        }

        /// <summary>
        /// Indicates an error either during verification of attachment signature or during computation
        /// of the attachment signature, or during attachment digest calculation.
        /// </summary>
        public class AttachmentSignatureException : Exception
        {
            public AttachmentSignatureException(string message) : base(message) { }
        }

        public class BackupFormatException : Exception
        {
            public BackupFormatException() { }
            public BackupFormatException(string message) : base(message) { }
        }


        /// <summary>
        /// Indicates that content is expected but cannot be fetched.
        /// </summary>
        public class ContentUnavailableException : Exception
        {
            public ContentUnavailableException(string message, Exception inner = null) : base(message, inner) { }
        }

        /// <summary>
        /// This uses the message-and-inner base constructor, so its Code is always Unspecified.
        /// </summary>
        public class CubeAccessException : Abstract.CubeException
        {
            public CubeAccessException(string message, Exception inner = null) : base(message, inner) { }
        }

        /// <summary>
        /// This derives from Exception, not CubeException, so a handler catching CubeException does
        /// not see it and it has no Code.
        /// </summary>
        public class CubeAuthenticationException : Exception
        {
            public CubeAuthenticationException(string message) : base(message) { }
            public CubeAuthenticationException(string message, Exception inner) : base(message, inner) { }
        }

        public class CubeBindingException : Exception
        {
            public CubeBindingException() { }
            public CubeBindingException(string message) : base(message) { }
        }

        public class CubeClientException : Abstract.CubeException
        {
            public string ResponseText { get; }

            /// <summary>
            /// Code stays Unspecified here. ResponseText is null unless the caller passes it, so
            /// readers must allow for a missing response body.
            /// </summary>
            public CubeClientException(string message, Exception inner = null, string responsetext = null) : base(message, inner)
            {
                ResponseText = responsetext;
            }
        }

        public class CubeConfigurationException : Abstract.CubeException
        {
            public CubeConfigurationException(string message, Exception inner = null) : base(message, inner) { }
        }

        public class CubeConnectException : Exception
        {
            public CubeConnectException() { }
            public CubeConnectException(string message, Exception innerException) : base(message, innerException) { }
        }

        public class CubeDatabaseException : Abstract.CubeException
        {
            /// <summary>
            /// With only a message, Code is Unspecified. The second constructor sets Code but
            /// accepts no inner exception.
            /// </summary>
            public CubeDatabaseException(string message) : base(message) { }
            public CubeDatabaseException(string message, ErrorStatusCode code) : base(message, code) { }
        }

        public class CubeServerException : Exception
        {
            public CubeServerException(string message) : base(message) { }
            public CubeServerException(string message, Exception inner) : base(message, inner) { }
        }

        public class CubeSignatureException : Abstract.CubeException
        {
            /// <summary>
            /// Code is fixed to BadSignature whatever the caller passes, so handlers can tell
            /// signature failures apart by Code alone.
            /// </summary>
            public CubeSignatureException(string message, Exception inner = null) : base(message, ErrorStatusCode.BadSignature, inner) { }
        }

        public class CubeStorageException : Exception
        {
            public CubeStorageException(string message, Exception innerException) : base(message, innerException) { }
        }

        public class CubeTransactionException : Exception
        {
            public CubeTransactionException() { }
            public CubeTransactionException(string message, Exception innerException) : base(message, innerException) { }
        }

        public class DataElementMalformedException : Exception
        {
            public DataElementMalformedException(string message) : base(message) { }
        }

        public class DataElementRequiredException : Exception
        {
            public DataElementRequiredException(string message) : base(message) { }

        }

        public class DataElementTypeException : Exception
        {
            public DataElementTypeException(string message) : base(message) { }
        }

        public class InvalidTagException : Exception
        {
            public InvalidTagException(string message) : base(message) { }
        }

        namespace Abstract
        {
            /// <summary>
            /// Catching this base type covers the five exceptions above that derive from it and
            /// exposes their Code. Those deriving from Exception directly need their own handlers.
            /// </summary>
            public abstract class CubeException : Exception
            {
                /// <summary>
                /// This is get-only and is assigned once in whichever constructor runs, so it
                /// cannot change after the exception is created.
                /// </summary>
                public ErrorStatusCode Code { get; }

                public CubeException(string message) : base(message)
                {
                    Code = ErrorStatusCode.Unspecified;
                }

                public CubeException(string message, ErrorStatusCode code) : base(message)
                {
                    Code = code;
                }

                public CubeException(string message, ErrorStatusCode code, Exception inner) : base(message, inner)
                {
                    Code = code;
                }

                /// <summary>
                /// Like the message-only constructor, this leaves Code Unspecified, so passing an
                /// inner exception alone never sets a status code.
                /// </summary>
                public CubeException(string message, Exception inner) : base(message, inner)
                {
                    Code = ErrorStatusCode.Unspecified;
                }
            }
        }
    }
}
