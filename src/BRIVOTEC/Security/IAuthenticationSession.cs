using BRIVOTEC.Network;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using System;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// Definition of the Authentication session controls creation of and lifecycle state
    /// of the object used for protecting a conversation. Supports both Initiator and Responder sides.
    /// See ConnectorAuthenticationSession for an implementation.
    /// </summary>
    public interface IAuthenticationSession : IDisposable
    {
        /// <summary>
        /// The other-party's network address.
        /// </summary>
        NetworkAddress Destination { get; }

        /// <summary>
        /// If the protocol exited on an error, this property provides diagnostic information
        /// about the error.
        /// </summary>
        Exception Error { get; }

        /// <summary>
        /// True if the stream is established. If it is false, remove from pool and close.
        /// </summary>
        bool IsAuthenticated { get; }

        /// <summary>
        /// True if the start of the pool has repeatedly denied service
        /// and the caller must enqueue.
        /// </summary>
        bool IsPending { get; }

        /// <summary>
        /// True if this is an server-side object, otherwise it is a client-side object.
        /// </summary>
        bool IsResponder { get; }

        /// <summary>
        /// the local network address.
        /// </summary>
        NetworkAddress Origin { get; }

        /// <summary>
        /// The object used for making ciphertext messages.
        /// </summary>
        IMessageProtection MessageProtection { get; }

        /// <summary>
        /// The underlying authentication protocol object.
        /// </summary>
        IAuthenticationProtocol Protocol { get; }

        /// <summary>
        /// A key used to identify a protocol instance without revealing any
        /// account information.
        /// </summary>
        byte[] SessionIdentifier { get; }
    }
}
