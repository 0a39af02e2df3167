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
    /// <remarks>
    /// A authentication session is maintained within the scope of an adapter (or adapters) and is used to coordinate authentication of credentials provided in
    /// a given context, and recognizable in protection context with respect to key signed messages and encrypted participation in other sessions based on the
    /// session key, or zero session key in the case of authentication of unsigned values and immplicitly untrusted service access.
    /// 
    /// The session is not an active entry, but rather is a shared value
    /// </remarks>
    public interface IAuthenticationSession : IDisposable
    {
        /// <summary>
        /// The other-party's network address.
        /// </summary>
        /// <remarks>For one-way authentication (the default), this represents the network
        /// node resource being accessed. For two-way authentication, this represents the
        /// service being accessed.</remarks>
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

        /// <summary>
        /// Sends one message within the session and completes with the reply.
        /// </summary>
        Task<Message> Transact(Message input);

        /// <summary>
        /// Derives the session's current 32-byte hash key, with optional tweak 
        /// </summary>
        byte[] DeriveSessionKey(byte[]? tweak = null);

        /// <summary>
        /// Completes when the waiter's turn comes.
        /// </summary>
        Task EnqueueWaiter();

        /// <summary>
        /// Reports the outcome of the session; a null error means success.
        /// </summary>
        SessionResponseStatus Report(Exception? error);

        /// <summary>
        /// Text used for debugging.
        /// </summary>
        string ToDebugString();
    }
}
