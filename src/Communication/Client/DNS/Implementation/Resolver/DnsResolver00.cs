/*
 * Defines the building blocks that the resolver layers share: a timer scheduler, a serializer, one
 * process-wide name cache, trace switches, and the state and event types that travel through the
 * state machine. A transaction starts as a TransactEvent. Sending wraps it in a SendRequestEvent,
 * and receiving wraps that in a ReceiveResponseEvent, so any later event can reach back to the
 * original transaction. Virtual hooks for connecting, sending, success and failure let derived
 * resolvers choose the transport and the retry policy.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Common;
using Communication.Diagnostics;
using Communication.Interfaces.DNS;
using Communication.Interfaces.DNS.Serialization;

namespace Communication.Client.DNS.Implementation.Resolver;

public abstract class DnsResolver00 
{
    public DnsResolver00()
    {
        Timers     = new TimerScheduler();
        Serializer = new DnsSerializer();
    }

    /// <summary>
    /// Default DNS server transaction timeout.
    ///
    ///     https://tools.ietf.org/html/rfc5452#section-4.2
    /// </summary>
    public const double ResponseReceiveTimeout = 7.0;

    /// <summary>
    /// Derived resolvers compare TransactEvent.Retry against this value to decide whether to try
    /// another attempt.
    /// </summary>
    public const int TransferRetryLimit = 3;

    protected TimerScheduler Timers { get; }

    protected DnsSerializer Serializer { get; }

    protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DnsResolverTraceFlag));
    /// <summary>
    /// Both switches are constant false, so the per-event and per-state logging in the state
    /// machine stays off unless these lines are changed.
    /// </summary>
    protected bool ShowEvents => false;
    protected bool ShowState => false;
    protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(DnsResolverIOTraceFlag));

    /// <summary>
    /// Static, so every resolver instance in the process reads and fills the same cache.
    /// </summary>
    public static readonly DnsCache Cache = new();

    /// <summary>
    /// Server endpoint. Must be defined when sending message is required.
    /// </summary>
    protected abstract IPEndPoint? ServerEndPoint { get; }

    /// <summary>
    /// States carry no data and are checked by type, for example "State is Connect", so a fresh
    /// instance is created for each transition.
    /// </summary>
    protected abstract class StateBase
    {
        public override string ToString() => GetType().Name;
    }

    protected class Initial : StateBase { }

    protected class Connect : StateBase { }

    protected class Available : StateBase { }

    protected abstract class DnsResolverEvent
    {
        public override string ToString() => GetType().Name;
    }

    protected abstract class DnsResolverWaitableEvent : WaitableEvent
    {
        public override string ToString() => GetType().Name;
    }

    protected class ConnectEvent : DnsResolverEvent { }

    protected class ExpireEvent : DnsResolverEvent { }

    /// <summary>
    /// The object that a caller waits on. Entry is mutable so that a retry can point the same
    /// transaction at another server, Retry counts attempts, and Response is filled by the cache or
    /// by the network path.
    /// </summary>
    protected class TransactEvent : DnsResolverWaitableEvent
    {
        public readonly bool NoCache;
        public readonly DnsRequest Request;
        public IDnsServerEntry? Entry;
        public DnsResponse?     Response;
        public int              Retry;
        public bool WasCacheLookupPerformed;

        public TransactEvent(
            DnsRequest request,
            IDnsServerEntry? entry = null)
        {
            Request = request;
            Entry   = entry;
        }
    }

    protected class ErrorEvent : DnsResolverEvent
    {
        public readonly Exception Error;
        public readonly DnsResolverEvent Source;

        public ErrorEvent(Exception error, DnsResolverEvent source)
        {
            Source = source;
            Error  = error;
        }
    }

    /// <summary>
    /// Lets error handling find the owning transaction, whether the failure came from the send
    /// stage or from the receive stage.
    /// </summary>
    protected interface IWithTransactEvent
    {
        TransactEvent Trigger { get; }
    }

    protected class SendRequestEvent : DnsResolverEvent, IWithTransactEvent
    {
        /// <summary>
        /// EncodedRequest is set before OnSend and later compared with the reply header. Client
        /// holds the socket so that cleanup can dispose it and end any pending I/O.
        /// </summary>
        public byte[]?        EncodedRequest;
        public bool           UseTCP;
        public IDisposable?   Client;

        public TransactEvent Trigger { get; }

        public SendRequestEvent(TransactEvent trigger)
        {
            Trigger = trigger;
        }
    }

    protected class ReceiveResponseEvent : DnsResolverEvent, IWithTransactEvent
    {
        public readonly SendRequestEvent  Previous;
        
        public byte[]?  EncodedResponse;
        public IPEndPoint? RemoteAddress;
        
        /// <summary>
        /// The receive stage shares its send stage's transaction, so completing either one
        /// completes the same waiter.
        /// </summary>
        public TransactEvent Trigger => Previous.Trigger;
        
        public ReceiveResponseEvent(SendRequestEvent send)
        {
            Previous = send;
        }
    }
    
    /// <summary>
    /// Because of the Conditional attribute, calls to this method and the evaluation of their
    /// arguments are removed from non-DEBUG builds.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    protected void Trace(string message)
    {
        if (Verbose)
        {
            Log.CreateDebug()
                .WithHeader("[{0,-30}] {1}", this, message)
                .Submit();
        }
    }

    protected void TraceIO(
        string prefix,
        IPEndPoint ep,
        DnsMessage message,
        byte[] encoded)
    {
        if (ShowIO)
        {
            Log.CreateDebug()
                .WithHeader("[{0,-30}] {1,5} {2,-20} {3}", this, prefix, ep, DnsMessageFormatter.ToShortString(message))
                .WithData(HexDump.Convert(encoded))
                .WithData(DnsMessageFormatter.ToDebugString(message))
                .Submit();
        }
    }

    protected void Warning(string message)
    {
        if (Verbose)
        {
            Log.CreateWarning()
                .WithHeader("{0}", message)
                .Submit();
        }
    }

    /// <summary>
    /// Override on connect event. Derived classes can retry or manipulate initial state.
    /// </summary>
    /// <returns>True to continue working from current state.</returns>
    protected virtual bool OnConnect()
    {
        return true;
    }

    /// <summary>
    /// Has no default transport. The network layer overrides it, and any exception thrown here
    /// becomes an ErrorEvent in ProcessSendRequest.
    /// </summary>
    protected virtual void OnSend(SendRequestEvent e)
    {
        throw new NotImplementedException("E3170-08: [OnSend] was not implemented.");
    }

    protected virtual void OnTransferSuccess(TransactEvent trigger)
    {
        //
        // Empty - no ops.
        //
    }

    /// <summary>
    /// Override to retry.
    /// </summary>
    /// <param name="trigger">Original transaction request, including retry count.</param>
    protected virtual bool OnTransferError(TransactEvent trigger, Exception error)
    {
        // Returning false means no retry, so the error handler completes the transaction with the
        // error.
        return false;
    }
}
