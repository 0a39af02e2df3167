/*
 * Drives the connect phase as a chain of queued events. A ConnectEvent accepted in the Initial
 * state moves to ResolvingHost, whose entry queues ResolveBeginEvent. A literal IP skips DNS;
 * otherwise the async lookup returns as ResolveCompleteEvent, and SelectNextAddressEvent walks the
 * resolved list for IPv4 entries. Every Begin* callback only queues a matching complete-event, so
 * each End* call runs inside event processing. Success enters Connected, TLS can later replace the
 * active stream, and reaching Final, Failed or TerminatingAbnormally completes pending connect
 * waiters with an exception and closes the streams.
 */
using System;

using Common;
using System.Net.Sockets;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Security.Cryptography;

namespace Communication.Client.SMTP.Implementation
{
    /// <summary>
    /// Create network connection, use SSL moderation as necessary.
    /// </summary>

    public abstract class SmtpClient02Connect : SmtpClient01State
    {
        #region lifetime*

        protected SmtpClient02Connect()
            {
            // One TcpClient is created per instance and is used for every address attempt.
            _client = new TcpClient();

            // Most handlers check the current state and ignore or report events that arrive in the
            // wrong state; ProcessDisconnect and ProcessSecurityComplete act in any state.
            AddHandler<ConnectEvent>                (e => ProcessConnect(e));
            AddHandler<ResolveBeginEvent>           (e => ProcessResolveBegin(e));
            AddHandler<ResolveCompleteEvent>        (e => ProcessResolveComplete(e));
            AddHandler<SelectNextAddressEvent>      (e => ProcessSelectNextAddress(e));
            AddHandler<ConnectBeginEvent>           (e => ProcessConnectBegin(e));
            AddHandler<ConnectCompleteEvent>        (e => ProcessConnectComplete(e));
            AddHandler<SwitchToSecureEvent>         (e => ProcessSwitchToSecure(e));
            AddHandler<SecurityCompleteEvent>       (e => ProcessSecurityComplete(e));
            AddHandler<DisconnectEvent>             (e => ProcessDisconnect(e));
            }
        #endregion
        #region properties*

        /// <summary>True if connection secure, False otherwise.</summary>

        public  override bool                   IsSecure        => ActiveStream == _securestream;

        /// <summary>Provide user optional access to secure connection certificate.</summary>

        public X509Certificate RemoteCertificate  => _securestream?.RemoteCertificate;

        /// <summary>Details to maintain stream.</summary>

        protected Stream ActiveStream => _activestream;
        #endregion
        #region protected-methods*

        /// <summary>Make all waiters complete together.</summary>

        protected void CompleteConnectWaiter(Exception ex = null) => _connectwaiters.Complete(ex);

        /// <summary>
        /// The base runs first, so entering Final also releases any queued close requests.
        /// </summary>
        protected override void OnStateChanged(StateBase sold,StateBase snew)
            {
            base.OnStateChanged(sold,snew);

            // Entering a state queues its follow-up work; for example, a CloseEvent in Connected
            // leads to Closing, then DisconnectEvent, then Final, which closes the streams.
            if (snew is ResolvingHost   )   QueueEvent(new ResolveBeginEvent());
            if (snew is Connected       )   QueueEvent(new ConnectionReadyEvent());   // let above layers know connection ready for work
            if (snew is Closing)            QueueEvent(new DisconnectEvent());           // we are ready to actually drop our side of the connection

            // Connect waiters receive an exception that carries every error trapped so far.
            if (snew is Final || snew is Failed || snew is TerminatingAbnormally)
                {
                CompleteConnectWaiter(new SmtpConnectException($"E3099-07: SMTP connection to {$"{HostName}:{Port}".Quote()} aborted.", Errors));
                Cleanup();
                }
            }
        #endregion
        #region event-handlers*

        /// <summary>Start a new connection for server [new].</summary>

        void ProcessConnect(ConnectEvent e)
            {
            // A rejected request is completed at once with its error; an accepted one stays in
            // _connectwaiters and is completed later by a state change.
            Exception ex = null;
            bool      flagqueued = false;

            try
                {
                // Only the Initial state accepts a connect, so each instance connects at most
                // once.
                if (State is Initial)
                    {
                    _connectwaiters.Enqueue(e);
                    SetState(new ResolvingHost());
                    flagqueued = true;
                    }

                else
                    throw new InvalidOperationException($"E2365-04: SMTP client was already connected.");
                }

            catch (Exception error)
                {
                ex = new SmtpClientException($"E2157-45: SMTP client connection to {$"{HostName}:{Port}".Quote()} failed.",error); 
                }

            // flagqueued stops the accepted event from being completed here as well as later by
            // CompleteConnectWaiter.
            if (!flagqueued) e.Complete(ex);
            }

        /// <summary>Start resolving the host name, or connect directly to a literal IP address.</summary>

        void ProcessResolveBegin(ResolveBeginEvent e)
            {
            if (State is ResolvingHost)
                {
                // A literal IP sets _ep and goes straight to ConnectingSocket, bypassing DNS and
                // address selection.
                if (!TryParseIPAddress())
                    {
                    ResolveBegin();
                    return;
                    }

                SetState(new ConnectingSocket());
                QueueEvent(new ConnectBeginEvent());
                }
            }

        /// <summary>Process DNS resolve completion, test next IP for connection possibility.</summary>

        void ProcessResolveComplete(ResolveCompleteEvent e)
            {
            if (State is ResolvingHost)
                {
                // When ResolveEnd fails it has already queued an ErrorEvent, so the state is left
                // for ProcessError to change.
                if (ResolveEnd(e.AR))
                    {
                    SetState(new ConnectingSocket());
                    QueueEvent(new SelectNextAddressEvent());
                    }
                }

            else ReportUnhandledEvent(e);
            }

        /// <summary>Using the current address list choose an address and try to communicate to it.</summary>

        void ProcessSelectNextAddress(SelectNextAddressEvent e)
            {
            var flagsuccess = false;

            // On the literal-IP path _dnsentry stays null, so address selection does not apply
            // there.
            if (!(State is ConnectingSocket) || _dnsentry == null)
                {
                ReportUnhandledEvent(e);
                return;
                }

            // _nextaddress persists between calls, so each call resumes after the last address
            // tried. For a list of IPv6 a, IPv4 b and IPv4 c, the first call skips a and tries b,
            // leaving the index at 2. A second call tries c, and a third finds nothing and queues
            // the error.
            while (!flagsuccess && _nextaddress < _dnsentry.AddressList.Length)
                {
                var address = _dnsentry.AddressList[_nextaddress++];

                // Only IPv4 (InterNetwork) addresses are attempted; IPv6 entries are skipped.
                if (address.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                Status($"M2213-05: SMTP client connect {$"{address}:{Port}".Quote()} [{this}] ...");
                _ep = new IPEndPoint(address,Port);
                // One attempt is queued per call; the flag ends the loop after the first IPv4
                // address.
                QueueEvent(new ConnectBeginEvent());
                flagsuccess = true;
                }

            // The ErrorEvent is handled by ProcessError, which moves the client to Failed, or to
            // Final when it is already Failed or Closing.
            if (!flagsuccess)   // (scope) exhausted the list of DNS entries and did not find an IPv4 address
                QueueEvent(new ErrorEvent(new SmtpClientException($"E2251-35: SMTP client unable to connect to any of the DNS addresses.",null)));
            }

        /// <summary>Begin one connection request.</summary>

        void ProcessConnectBegin(ConnectBeginEvent e)
            {
            if (State is ConnectingSocket) ConnectBegin();
            else
                ReportUnhandledEvent(e);
            }

        /// <summary>Connection attempt finished, on failure try the next address.</summary>

        void ProcessConnectComplete(ConnectCompleteEvent e)
            {
            if (State is ConnectingSocket)
                {
                // A failed attempt queues another address selection. A successful one enters
                // Connected, whose entry announces ConnectionReadyEvent.
                if (!ConnectEnd(e.AR))
                    QueueEvent(new SelectNextAddressEvent());

                else
                    SetState(new Connected());
                }

            else ReportUnhandledEvent(e);
            }

        /// <summary>Terminate connection.</summary>

        void ProcessDisconnect(DisconnectEvent e)
            {
            // There is no state check, so any DisconnectEvent goes to Final, and entering Final
            // runs Cleanup.
            SetState(new Final());
            }

        /// <summary>Continue log progress for 'ProcessSwitchToSecure'.</summary>

        void ProcessSecurityComplete(SecurityCompleteEvent e)
            {
            if (SecurityEnd(e.AR))
                {
                // From here on, reads and writes through ActiveStream use TLS, and IsSecure
                // compares true.
                _activestream = _securestream;
                QueueEvent(new SecurityEnabledEvent());
                }
            }

        /// <summary>Begin TLS negotiation on the existing connection.</summary>

        void ProcessSwitchToSecure(SwitchToSecureEvent e)
            {
            // TLS is started at most once per connection; any later request is reported as
            // unhandled.
            if (_securestream==null)
                SecurityBegin();
            else
                ReportUnhandledEvent(e);
            }

        /// <summary>
        /// If the connection closes while Closing, ProcessError moves the client to Final. In other
        /// live states it moves the client to Failed. In Final the event is dropped silently.
        /// </summary>
        protected override void ProcessConnectionClosed(ConnectionClosedEvent e)
            {
            if (State is Failed)                                                // ignore higher levels cannot process in the failed state
                ReportUnhandledEvent(e);

            else
            if (!(State is Final))
                QueueEvent(new ErrorEvent(new Exception($"E2209-05: connection was closed.")));
            }
        #endregion
        #region private-methods*

        void ResolveBegin()
            {
            try
                {
                // "localhost" is let through even when name validation rejects it; the hostname
                // still goes to DNS.
                if (!NameValidation.ValidateHostName(HostName) && HostName != "localhost")
                    throw new ArgumentException($"E2214-01: SMTP client hostname {HostName.Quote()} was not accepted.");

                Status($"M2214-03: SMTP client resolve host {HostName.Quote()} [{this}] ...");

                Dns.BeginGetHostEntry(HostName,ResolveComplete,null);
                }

            catch (Exception ex)
                {
                // This runs inside event processing, so failures become ErrorEvents instead of
                // propagating to the caller.
                QueueEvent(new ErrorEvent(ex));
                }
            }

        /// <summary>
        /// The DNS callback may run on another thread and only queues an event, so EndGetHostEntry
        /// is called from the event handler.
        /// </summary>
        void ResolveComplete(IAsyncResult ar)
            {
            QueueEvent(new ResolveCompleteEvent(ar));
            }

        bool ResolveEnd(IAsyncResult ar)
            {
            try
                {
                // The result is kept for ProcessSelectNextAddress, which reads AddressList by
                // index.
                _dnsentry = Dns.EndGetHostEntry(ar);

                return true;
                }

            catch (Exception ex)
                {
                QueueEvent(new ErrorEvent(ex));             // this will in turn switch the state (current state) to failed

                return false;
                }
            }

        void ConnectBegin()
            {
            try
                {
                _client.BeginConnect(_ep.Address,_ep.Port,ConnectComplete,null);
                }

            catch (Exception ex)
                {
                QueueEvent(new ErrorEvent(ex));             // this will in turn switch the state (current state) to failed
                }
            }

        void ConnectComplete(IAsyncResult ar)
            {
            QueueEvent(new ConnectCompleteEvent(ar));
            }

        bool ConnectEnd(IAsyncResult ar)
            {
            try
                {
                // A failed connect throws here and becomes an ErrorEvent.
                _client.EndConnect(ar);

                _networkstream = _client.GetStream();
                // The active stream starts as the plain network stream until TLS succeeds.
                _activestream = _networkstream;

                return true;
                }

            catch (Exception ex)
                {
                QueueEvent(new ErrorEvent(ex));

                return false;
                }
            }

        void SecurityBegin()
            {
            // With leaveInnerStreamOpen set to false, closing the SslStream also closes the
            // network stream beneath it.
            _securestream = new SslStream(_networkstream,false,ValidateServerCertificate);

            try
                {
                // Either a valid hostname or a literal IP is accepted as the TLS target host.
                if (!NameValidation.ValidateHostName(HostName) && !IPAddress.TryParse(HostName, out var addr))
                    throw new ArgumentException($"E2412-16: SMTP client specified hostname {HostName.Quote()} is invalid.");

                _securestream.BeginAuthenticateAsClient(HostName,SecurityComplete,null);
                }

            catch (Exception ex)
                {
                QueueEvent(new ErrorEvent(ex));
                }
            }

        void SecurityComplete(IAsyncResult ar)
            {
            QueueEvent(new SecurityCompleteEvent(ar));
            }

        /// <summary>Return true to validate, a non-cert validation should be passed.</summary>

        bool SecurityEnd(IAsyncResult ar)
            {
            try
                {
                _securestream.EndAuthenticateAsClient(ar);
                // A check failure throws inside the try, so it is reported in the same way as a
                // failed handshake.
                CheckServerCertificate(_securestream.RemoteCertificate);

                return true;
                }

            catch (Exception ex)
                {
                QueueEvent(new ErrorEvent(ex));

                return false;
                }
            }

        bool ValidateServerCertificate(object sender,X509Certificate certificate,X509Chain chain,SslPolicyErrors errors)
            {
            // Only failing certificates are logged, with their hash and subject; any policy error
            // returns false and fails the handshake.
            if (errors != SslPolicyErrors.None)         // report certificates that fail validation
                Log.CreateDebug()
                    .WithHeader($"R2204-23: SMTP client reject certificate [{certificate.GetCertHash().ToHex()}] errors [{errors.ToString()}]:")
                    .WithData(certificate.Subject)
                    .Submit();

            return errors == SslPolicyErrors.None;
            }

        /// <summary>
        /// Disconnecting goes through the queue so the move to Final happens during event
        /// processing.
        /// </summary>
        protected void Disconnect()
            {
            QueueEvent(new DisconnectEvent());
            }
        #endregion
        #region internal-methods

        bool TryParseIPAddress()
            {
            if (IPAddress.TryParse(HostName,out var ipaddress))
                {
                // The parsed address becomes the only endpoint; no address list is built.
                _ep = new IPEndPoint(ipaddress,Port);

                return true;
                }

            return false;
            }

        void Cleanup()
            {
            // Null-conditional calls cover failures before either stream exists.
            _securestream?.Close();
            _networkstream?.Close();
            }
        #endregion
        #region fields

        /// <summary>
        /// Every accepted ConnectEvent waits here until CompleteConnectWaiter releases them all
        /// together.
        /// </summary>
        readonly WaitableEventQueue<ConnectEvent> _connectwaiters = new WaitableEventQueue<ConnectEvent>();

        IPHostEntry     _dnsentry       = null;             // resolved host name and ip-addresses
        int             _nextaddress    = 0;                // when using async servers iterate through the addresses until one works
        /// <summary>
        /// Set by TryParseIPAddress for literal IPs, or by ProcessSelectNextAddress for DNS
        /// results.
        /// </summary>
        IPEndPoint      _ep             = null;             // where we connect to
        readonly TcpClient _client      = null;             // connection to resource
        NetworkStream   _networkstream  = null;             // network stream access
        SslStream       _securestream   = null;             // SSL access
        /// <summary>
        /// Null until connected, then the network stream, then the secure stream after TLS.
        /// </summary>
        Stream          _activestream   = null;             // current stream may be one or the other
        #endregion
        #region event-classes

        /// <summary>
        /// These events are private, so only this class queues them; the three AsyncResultEvent
        /// types carry the IAsyncResult needed by the matching End* call.
        /// </summary>
        class ResolveCompleteEvent          : AsyncResultEvent      {   public ResolveCompleteEvent(IAsyncResult ar) : base(ar)   {   }   }
        class SelectNextAddressEvent        : SmtpClientEvent       {}
        class ConnectBeginEvent             : SmtpClientEvent       {}
        class ConnectCompleteEvent          : AsyncResultEvent      {   public ConnectCompleteEvent(IAsyncResult ar) : base(ar) {   }   }
        class SecurityCompleteEvent         : AsyncResultEvent      {   public SecurityCompleteEvent(IAsyncResult ar) : base(ar)    {   }   }
        class DisconnectEvent               : SmtpClientEvent       {}
        #endregion
        }
    }
