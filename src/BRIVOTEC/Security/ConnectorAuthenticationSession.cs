/*
 * Represents an authentication session whose handshake is already done, so it always reports
 * itself authenticated, not pending and without error, and answers no messages. Key material comes
 * from the wrapped protocol: DeriveSessionKey passes straight through, and the session identifier
 * is derived once, on first read, from the UTF-8 label "session-identifier". Message protection is
 * likewise created lazily on first access and then reused.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using Common;
using System;

namespace BRIVOTEC.Security
{
    internal sealed class ConnectorAuthenticationSession : IAuthenticationSession
    {
        public ConnectorAuthenticationSession(
            IAuthenticationProtocol protocol,
            NetworkAddress origin,
            NetworkAddress destination,
            bool isresponder)
        {
            Protocol = protocol;
            Destination = destination;
            Origin = origin;
            IsResponder = isresponder;
            // Lazy, so the protocol is asked for the identifier only when SessionIdentifier is
            // first read, and the same bytes are returned on every later read.
            _sessionidentifier = new Lazy<byte[]>(() => Protocol.DeriveSessionKey("session-identifier".ToUTF8()));
            _messageprotection = new Lazy<IMessageProtection>(() => new MessageProtectionHelper());
        }

        readonly Lazy<byte[]> _sessionidentifier;

        readonly Lazy<IMessageProtection> _messageprotection;

        public void Dispose()
        {
        }

        public NetworkAddress Destination { get; }

        public Exception Error => null;

        public bool IsAuthenticated => true;

        public bool IsPending => false;

        public bool IsResponder { get; }

        public NetworkAddress Origin { get; }

        public IMessageProtection MessageProtection => _messageprotection.Value;

        public IAuthenticationProtocol Protocol { get; }

        public byte[] SessionIdentifier => _sessionidentifier.Value;

        /// <summary>
        /// The connector finished the handshake before this session was registered, so no
        /// authentication message has anything left to carry and none is answered.
        /// </summary>
        public Task<Message> Transact(Message input)
        {
            return Task.FromResult<Message>(null);
        }

        public byte[] DeriveSessionKey(byte[]? tweak = null)
        {
            return Protocol.DeriveSessionKey(tweak);
        }

        /// <summary>
        /// Already authenticated, so a waiter's turn has come.
        /// </summary>
        public Task EnqueueWaiter()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// A null error lets the session continue; any exception ends it with Abort.
        /// </summary>
        public SessionResponseStatus Report(Exception? error)
        {
            return (error == null) ? SessionResponseStatus.Continue : SessionResponseStatus.Abort;
        }

        /// <summary>
        /// The arrow shows direction: "&lt;=" when this side is the responder, "=&gt;" otherwise,
        /// giving for example S1(a=&gt;b) on the initiating side.
        /// </summary>
        public string ToDebugString()
        {
            var suffix = IsResponder ? "<=" : "=>";
            return "S1(" + Origin + suffix + Destination + ")";
        }
    }
}
