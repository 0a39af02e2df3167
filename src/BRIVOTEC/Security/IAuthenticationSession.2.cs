using BRIVOTEC.Network;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security;

/// <summary>
/// Provides a public interface to the concept of an authentication session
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
    /// Gets the destination (target)network address for the authentication
    /// </summary>
    /// <remarks>For one-way authentication (the default), this represents the network
    /// node resource being accessed. For two-way authentication, this represents the
    /// service being accessed.</remarks>
    NetworkAddress Destination { get; }
    /// <summary>
    /// Gets the exception that fails the session authentication, or null if no exception has occured.
    /// </summary>
    Exception? Error { get; }

    /// <summary>
    /// Session status: authenticated, still pending, or acting as the responding side.
    /// </summary>
    bool IsAuthenticated { get; }
    bool IsPending { get; }
    bool IsResponder { get; }
    /// <summary>
    /// Protection applied to messages within the session.
    /// </summary>
    IMessageProtection MessageProtection { get; }
    NetworkAddress Origin { get; }

    /// <summary>
    /// Protocol that runs the session.
    /// </summary>
    IAuthenticationProtocol Protocol { get; }
    /// <summary>
    /// Bytes that identify the session.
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
