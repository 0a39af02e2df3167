using Common;
using Communication.Client.POP3.Abstract;
using Communication.Client.POP3.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Communication.Client.POP3.Implementation
{
   // abstract connection level connect / close for the POP3 client pipeline
   public abstract class Pop3Client02Connect : Pop3Client01State
   {
      private readonly TcpClient
            _client;

      private readonly Queue<WaitableEvent>
            _connectwaiters;

      private IAsyncResult
            _connect; // outstanding connect request

      private NetworkStream // open after connection established
            _networkstream;

      private SslStream // open after authentication handshake
            _securestream;

      private Stream
            _activestream; // either auth'ed secure stream or raw network stream

      protected override Stream // polymorphism
               ActiveStream => _activestream;

      public override Boolean
            IsSecure => _activestream != null && ReferenceEquals(_activestream, _securestream);

      // constructor

      protected Pop3Client02Connect()
      {
         _client = new TcpClient();
         _connectwaiters = new Queue<WaitableEvent>();

         AddHandler<ConnectEvent>(ProcessConnect);
         AddHandler<ResolveBeginEvent>(ProcessResolveBegin);
         AddHandler<ResolveCompleteEvent>(ProcessResolveComplete);
         AddHandler<ConnectBeginEvent>(ProcessConnectBegin);
         AddHandler<ConnectCompleteEvent>(ProcessConnectComplete);
         AddHandler<SecurityCompleteEvent>(ProcessSecurityComplete);
         AddHandler<SwitchToSecureEvent>(ProcessSwitchToSecure);
      }

      // state-machine event processing

      // CONNECTION METHODS

      private void // state: initial
            ProcessConnect(ConnectEvent e)
      { // after TCP handshake either INITIAL or CLOSED

         try
         {
            // Connect is allowed only once, from Initial; a later call completes its event with an
            // error and leaves the state unchanged.
            if (State is Initial)
            {
               // The caller is released only when the connection reaches Final or a
               // waiter-completion call is made, not when this method returns.
               _connectwaiters.Enqueue(e); // wait for connection complete

               SetState(new ResolvingHost());
            }
            else
            {
               throw new InvalidOperationException("E2204-17: cannot connect in state [" + State + "].");
            }
         }
         catch (Exception x)
         {
            e.Complete(x);
         }
      }

      private void // state: resolving host
            ProcessResolveBegin(ResolveBeginEvent e)
      { // enqueued in OnStateChanged() to process after state change

         if (State is ResolvingHost)
         {
            // A literal address or "localhost" skips DNS and goes straight to connecting.
            if (!TryParseIPAddress(out var ip))
            {
               ResolveBegin();
            }
            else
            {
               QueueEvent(new ConnectBeginEvent(ip));
            }

            return;
         }

         // This event may still be in the queue after an error has moved the state away from
         // ResolvingHost.
         ReportUnhandledEvent(e); // these events can get queued after change state
      }

      private void // state: resolving host
            ProcessResolveComplete(ResolveCompleteEvent e)
      {
         if (State is ResolvingHost)
         {
            // A failed lookup has already queued an ErrorEvent, so nothing more is done here.
            if (ResolveEnd(e.AR, out var entry))
            {
               QueueEvent(new ConnectBeginEvent(entry.AddressList));
            }
            else
            {
               ; // error handled by processing method
            }
         }
         else
         { // these events can get queued after error state
            ReportUnhandledEvent(e);
         }
      }

      private void // state: resolving host
            ProcessConnectBegin(ConnectBeginEvent e)
      {
         if (State is ResolvingHost)
         {
            var state = new ConnectingSocket(e);

            // The state is set before the connect is started, so the completion event always finds
            // ConnectingSocket.
            SetState(state);
            ConnectBegin(state);
         }
         else
         { // these events can get queued after error state
            ReportUnhandledEvent(e);
         }
      }

      private void // state: connecting socket
            ProcessConnectComplete(ConnectCompleteEvent e)
      {
         if (State is ConnectingSocket)
         {
            // Only one address is tried. A failed connect raises an error and does not move on to
            // the next address in the list.
            if (ConnectEnd(e.AR)) // else error state
            {
               if (InitiallySecure)
               {
                  QueueEvent(new SwitchToSecureEvent());
               }
               else
               {
                  SetState(new Connected());
               }
            }
         }
         else
         { // these events can get queued after error state
            ReportUnhandledEvent(e);
         }
      }

      protected class SwitchToSecureEvent : Pop3ClientEvent { }

      private void // state: connecting socket
            ProcessSwitchToSecure(SwitchToSecureEvent e)
      {
         if (State is ConnectingSocket)
         { // transition from insecure connected state
            // The TLS handshake is started before the state changes, so an error raised at the
            // start is queued behind the state change.
            SecurityBegin();

            SetState(new ConnectingSecurity());
         }
         else if (State is ISupportSecuritySwitch)
         { // remote security switch within a protocol
            SecurityBegin();

            // State still refers to the previous state at this point, so SwitchSecurity records
            // where to return to.
            SetState(new SwitchSecurity(State));
         }
         else
         { // these events can get queued after error state
            ReportUnhandledEvent(e);
         }
      }

      private void // ConnectingSecurity
            ProcessSecurityComplete(SecurityCompleteEvent e)
      {
         if (State is ConnectingSecurity)
         {
            if (SecurityEnd(e.AR)) // else error state
            {
               // The active stream switches to TLS only after the handshake succeeds; until then,
               // traffic goes over the raw stream.
               _activestream = _securestream;
               SetState(new Connected());
            }
         }
         else if (State is SwitchSecurity)
         {
            if (SecurityEnd(e.AR)) // else error state
            {
               _activestream = _securestream;
               // Returns to the state that asked for the upgrade; SecurityChangedEvent is queued
               // so that state can carry on.
               SetState(((SwitchSecurity)State).Previous);

               QueueEvent(new SecurityChangedEvent());
            }
         }
         else
         { // these events can get queued after error state
            ReportUnhandledEvent(e);
         }
      }

      protected class SecurityChangedEvent { }

      protected class ConnectionClosedEvent { }

      // OVERRIDES

      protected override void
            OnStateChanged(StateBase sold, StateBase snew)
      {
         base.OnStateChanged(sold, snew);

         // trigger completion of any calls to Connect()
         if (snew is Final)
         {
            // Any Connect callers still waiting are failed with every error collected so far.
            CompleteConnectWaiters(new AggregateException("Connection aborted.", Errors));
         }

         // allow resolve and add connect begin event to event queue
         if (snew is ResolvingHost)
         {
            // Resolution is queued rather than run here, so it takes place only after the state
            // change has finished processing.
            QueueEvent(new ResolveBeginEvent());
         }
      }

      protected override void // issue CloseEvent() and wait for complete
            Dispose(Boolean disposing)
      {
         // Blocks until the machine has processed the close, so calling this from inside event
         // processing would wait on its own queue.
         QueueEvent(new CloseEvent()).Wait();
      }

      protected override void // called when all queued events processed
            Cleanup()
      {
         base.Cleanup();
         _client.Close();

         _networkstream = null;
         Trace("client disconnected.");
      }

      // implementation semi-complete helper methods

      protected void // invoked when all processing complete in state machine
            CompleteConnectWaiters(Exception error = null)
      {
         while (_connectwaiters.Any())
         {
            _connectwaiters.Dequeue().Complete(error);
         }
      }

      // NETWORK METHODS

      private void // state: readying connection
            ResolveBegin()
      {
         try
         {
            if (!NameValidation.ValidateHostName(HostName))
            {
               throw new ArgumentException("The specified host-name is invalid.");
            }

            // The result is taken from the callback, which queues an event, so completion runs
            // inside the state machine.
            _ = Dns.BeginGetHostEntry(HostName, ResolveComplete, null);
         }
         catch (Exception x)
         {
            QueueEvent(new ErrorEvent(x));
         }
      }

      private void
            ResolveComplete(IAsyncResult ar)
      {
         QueueEvent(new ResolveCompleteEvent(ar));
      }

      private Boolean
            ResolveEnd(IAsyncResult ar, out IPHostEntry entry)
      {
         entry = null;

         try
         {
            entry = Dns.EndGetHostEntry(ar);
         }
         catch (Exception x)
         {
            QueueEvent(new ErrorEvent(x));
         }

         return entry != null;
      }

      // CONNECTION METHOD

      private void // state: connecting socket
            ConnectBegin(ConnectingSocket state)
      {
         if (state.TryGetNextIP(out var ip))
         {
            Log.Debug("[{0,-30}] connecting to {1} port {2} ...", this, ip, Port);
            _connect = _client.BeginConnect(ip, Port, ConnectComplete, null);
         }
         else
         {
            QueueEvent(new ErrorEvent(new Exception("E2204-15: out of available addresses.")));
         }
      }

      private void
            ConnectComplete(IAsyncResult ar)
      {
         QueueEvent(new ConnectCompleteEvent(ar));
      }

      private Boolean
            ConnectEnd(IAsyncResult ar) // HANDLE ERRORS / CHANGE STATE
      {
         var connected = false;

         // A completion that does not belong to the outstanding connect is ignored and returns
         // false.
         if (ReferenceEquals(ar, _connect))
         {
            _connect = null;

            try
            {
               _client.EndConnect(ar);

               _networkstream = _client.GetStream();
               _activestream = _networkstream;

               connected = true;
            }
            catch (Exception x)
            {
               x = new Pop3ClientException("E2204-18: POP3 connection error.", x);
               QueueEvent(new ErrorEvent(x));
            }
         }

         return connected;
      }

      // SECURITY METHODS -- never implicitly called -- always triggered via SwitchToSecureEvent

      private void
            SecurityBegin()
      {
         // The stream wraps the network stream and is created before validation, so an invalid
         // host name still leaves it assigned but never authenticated.
         _securestream = new SslStream(_networkstream, false, ValidateRemoteCertificate);

         try
         {
            if (!NameValidation.ValidateHostName(HostName))
            {
               throw new ArgumentException("E2209-06: POP3 specified hostname is invalid.");
            }

            Log.Success("[{0,-30}] TLS handshake start ...", this);
            // HostName is the name the server certificate is checked against.
            _securestream.BeginAuthenticateAsClient(HostName, SecurityComplete, null);
         }
         catch (Exception x)
         {
            QueueEvent(new ErrorEvent(x));
         }
      }

      private Boolean
            ValidateRemoteCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
      {
         // Any policy error at all, including a name mismatch or an untrusted chain, rejects the
         // server.
         if (sslPolicyErrors == SslPolicyErrors.None)
         {
            return true;
         }

         Warning("R2204-21: POP3 remote certificate [" + certificate?.Subject + "] rejected: " + sslPolicyErrors + ".");
         return false;
      }

      private void
            SecurityComplete(IAsyncResult ar)
      {
         QueueEvent(new SecurityCompleteEvent(ar));
      }

      private Boolean
            SecurityEnd(IAsyncResult ar) // HANDLE ERRORS / CHANGE STATE
      {
         try
         {
            _securestream.EndAuthenticateAsClient(ar);
            Log.Success("[{0,-30}] TLS handshake completed.", this);

            return true;
         }
         catch (Exception x)
         {
            QueueEvent(new ErrorEvent(x));
            return false;
         }
      }

      private Boolean // returns true if the host name is a literal address
            TryParseIPAddress(out IPAddress result)
      {
         // The match is exact and case-sensitive; any other spelling goes through DNS.
         if ("localhost".Equals(HostName))
         {
            result = IPAddress.Loopback;
         }
         else if (IPAddress.TryParse(HostName, out var ip))
         {
            result = ip;
         }
         else
         {
            result = null;
         }

         return result != null;
      }

      // EMBEDDED TYPES

      private class ConnectCompleteEvent : Pop3ClientEvent
      { // support async TcpClient().BeginConnect() -> TcpClient().EndConnect() call sequence
         public readonly IAsyncResult
               AR;

         public ConnectCompleteEvent(IAsyncResult ar) => AR = ar;
      }

      private class ResolveBeginEvent : Pop3ClientEvent
      { // after we change state successfully then our handler OnStateChanged() will queue this object
      }

      private class ResolveCompleteEvent : AsyncResultEvent
      {
         public ResolveCompleteEvent(IAsyncResult ar) : base(ar) { }
      }

      private class SecurityCompleteEvent : AsyncResultEvent
      {
         public SecurityCompleteEvent(IAsyncResult ar) : base(ar) { }
      }
   }
}
