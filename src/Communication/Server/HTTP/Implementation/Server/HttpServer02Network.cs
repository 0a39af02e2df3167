/*
 * Runs the TCP listener through the state machine. A StartEvent moves the server to Starting, and
 * entering Starting binds the listener. A bind error on a socket, with retry enabled, leads to
 * PortWait; a timer then posts a retry, which returns the server to Starting. Any other error
 * leads to Failed. In Running, each accept completion dispatches the client and posts the next
 * accept, so one accept is outstanding at a time. Start waiters are parked in a queue and released
 * when startup reaches PortWait, Running, Failed or Final. Each accepted socket is wrapped in one
 * of two context types and then started.
 */
using Common;
using Communication.Interfaces;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Implementation.Context;
using Communication.Server.HTTP.X5262;
using System;
using System.Net;
using System.Net.Sockets;

namespace Communication.Server.HTTP.Implementation.Server
{
    /// <summary>
    /// Implements HTTP server networking.
    /// </summary>
    public abstract class HttpServer02Network : HttpServer01State, INetworkServer
    {
        #region Abstract.

        // endpoint.
        private IPEndPoint _ep;

        // listner.
        private TcpListener _listener;

        // startup waiters.
        private readonly WaitableEventQueue<StartEvent> _startupwaiters;

        // port was occupied.
        private bool _wasportoccupied;

        #endregion

        #region Properties.

        public override EndPoint EndPoint { get { return _ep; } }

        public bool UseContext5262 { get; set; }

        #endregion

        #region INetworkServer

        public event NetworkClientValidationEventHandler AcceptClient;

        /// <summary>
        /// Adding or removing handlers through the interface stores nothing; only handlers on the
        /// public AcceptClient event are invoked during dispatch.
        /// </summary>
        event NetworkClientValidationEventHandler INetworkServer.AcceptClient { add { } remove { } }

        #endregion

        #region Object.

        public HttpServer02Network()
        {
            _startupwaiters = new WaitableEventQueue<StartEvent>();
            AddHandler<StartEvent>(ProcessStart);
            AddHandler<StartupCompletedEvent>(ProcessStartupCompleted);
            AddHandler<AcceptBeginEvent>(ProcessAcceptBegin);
            AddHandler<AcceptCompleteEvent>(ProcessAcceptComplete);
            AddHandler<ClientDispatchEvent>(ProcessClientDispatch);
            AddHandler<ListenerPortOccupiedEvent>(ProcessListenerPortOccupied);
            AddHandler<ListenerRetryEvent>(ProcessListenerRetry);
            AddHandler<StopEvent>(ProcessStop);
            AddHandler<ErrorEvent>(ProcessError);
            return;
        }

        protected override void OnStateChanged(StateBase sold, StateBase snew)
        {
            base.OnStateChanged(sold, snew);

            // Leaving Running by any path stops the listener, so Stopped, Failed and Final all
            // release the port; so does a dispose handled while still Starting.
            if ((sold is Running) || ((sold is Starting) && (snew is Final) && (_listener != null)))
            {
                DoStop();
            }

            // Entering Starting, either first or after a port-wait retry, is what binds the
            // listener.
            if (snew is Starting)
            {
                DoStart();
            }
            else if (snew is PortWait)
            {
                // Start waiters are released without an error, even though the endpoint is not yet
                // bound.
                _startupwaiters.Complete(null, null);
                // Schedules a single retry under the "port-wait" name, which turns back into an
                // event so the retry runs inside the machine.
                Timers.SetTimeout("port-wait", 10, () => QueueEvent(new ListenerRetryEvent()));
            }
            else if (snew is Running)
            {
                // Logs recovery only when a port wait happened earlier; the flag is then cleared
                // so the next outage is reported again.
                if (_wasportoccupied)
                {
                    Log.Create(LogSeverity.success).WithHeader("M5041-03: HTTP server [" + this + "] endpoint recovered.").Submit();
                    _wasportoccupied = false;
                }

                _startupwaiters.Complete(null, null);
                // Starts the accept loop; each completion posts the next AcceptBeginEvent.
                QueueEvent(new AcceptBeginEvent());
            }
            else if (snew is Failed f)
            {
                // Start waiters receive the startup exception.
                _startupwaiters.Complete(f.Error, null);
            }
            else if (snew is Final)
            {
                // A start still waiting when the server is disposed fails instead of waiting forever.
                _startupwaiters.Complete(new ObjectDisposedException(ToString()), null);
            }

            return;
        }

        /// <summary>
        /// Running, PortWait and Failed all move to Stopped. Leaving Running this way stops the
        /// listener through OnStateChanged. A second stop while already Stopped is ignored, and a
        /// stop in Initial, Starting or Final is only reported.
        /// </summary>
        private void ProcessStop(StopEvent e)
        {
            if (State is Running)
            {
                SetState(new Stopped());
            }
            else if (State is PortWait)
            {
                SetState(new Stopped());
            }
            else if (State is Failed)
            {
                SetState(new Stopped());
            }
            else if (State is Stopped)
            { }
            else
            {
                ReportUnhandledEvent(e);
            }
            return;
        }

        /// <summary>
        /// From Initial, Stopped or Failed it switches to Starting and parks the event; while
        /// already Starting it only parks the event. In any other state the thrown exception is
        /// caught, and because nothing was queued the event completes at once with that error. A
        /// waiter is also completed at once, without an error, if Enqueue returns false.
        /// </summary>
        private void ProcessStart(StartEvent e)
        {
            var queued = false;
            Exception error = null;
            try
            {
                if ((State is Initial) || (State is Stopped) || (State is Failed))
                {
                    SetState(new Starting());
                    queued = _startupwaiters.Enqueue(e);
                }
                else if (State is Starting)
                {
                    queued = _startupwaiters.Enqueue(e);
                }
                else
                {
                    throw new InvalidOperationException("E2373-16: HTTP server could not be started in state [" + State + "].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!queued)
            {
                e.Complete(error);
            }

            return;
        }

        /// <summary>
        /// Only Starting can become Running; a late completion after a stop or failure is reported
        /// and ignored.
        /// </summary>
        private void ProcessStartupCompleted(StartupCompletedEvent e)
        {
            if (State is Starting)
            {
                SetState(new Running());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
            return;
        }

        private void ProcessListenerPortOccupied(ListenerPortOccupiedEvent e)
        {
            if (State is Starting)
            {
                SetState(new PortWait());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
            return;
        }

        private void ProcessListenerRetry(ListenerRetryEvent e)
        {
            if (State is PortWait)
            {
                SetState(new Starting());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
            return;
        }

        private void ProcessAcceptBegin(AcceptBeginEvent e)
        {
            // accept continuous.
            if (State is Running)
            {
                AcceptBegin();
            }
            else
            {
                ReportUnhandledEvent(e);
            }
            return;
        }

        /// <summary>
        /// The accept is ended before the state is checked, so a socket accepted while the server
        /// was stopping is closed rather than dispatched.
        /// </summary>
        private void ProcessAcceptComplete(AcceptCompleteEvent e)
        {
            TcpClient client = AcceptEnd(e);

            if (State is Running)
            {
                if (client != null)
                {
                    QueueEvent(new ClientDispatchEvent(client));
                }

                // accept again.
                QueueEvent(new AcceptBeginEvent());
            }
            else
            {
                client?.Close();
            }

            return;
        }

        /// <summary>
        /// Any state except Failed moves to Failed with the event's error; further errors while
        /// Failed are only reported.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if (!(State is Failed))
            {
                SetState(new Failed(e.Error));
            }
            else
            {
                ReportUnhandledEvent(e);
            }
            return;
        }

        private void AcceptBegin()
        {
            try
            {
                // The callback runs outside the machine, so it only posts the result as an event
                // for ProcessAcceptComplete.
                _listener.BeginAcceptTcpClient(ar => QueueEvent(new AcceptCompleteEvent(ar)), null);
            }
            catch (Exception ex)
            {
                QueueErrorEvent(ex);
            }

            return;
        }

        /// <summary>
        /// Returns null when the listener is gone or no longer bound, which is the case after
        /// DoStop, and also when ending the accept throws.
        /// </summary>
        private TcpClient AcceptEnd(AcceptCompleteEvent e)
        {
            TcpClient client = null;

            try
            {
                TcpListener listener = _listener;
                if ((listener != null) && (listener.Server != null) && listener.Server.IsBound)
                {
                    client = listener.EndAcceptTcpClient(e.AR);
                }
            }
            catch (ObjectDisposedException)
            {
                // hide ode and treat it as not-failure. to avoid event queueing.
            }
            catch (Exception ex)
            {
                Warning("W2373-17: HTTP server accept failed [" + ex.GetType().Name + "]:", ex);
            }

            return client;
        }

        private void DoStart()
        {
            try
            {
                OnBeforeStart();

                // The defaulted address is written back to Address, so later restarts and Location
                // use the same wildcard: IPv4 Any with UseIP4EndPoint, otherwise IPv6Any.
                Address = Address ?? (UseIP4EndPoint ? IPAddress.Any : IPAddress.IPv6Any);
                _ep = new IPEndPoint(Address, Port);

                _listener = new TcpListener(_ep);
                _listener.Start();

                Status("M2373-26: HTTP server " + EndPoint + " started" + (ServerCertificate != null ? " with certificate [" + ServerCertificate?.GetType().Name + "]" : " unprotected"));

                QueueEvent(new StartupCompletedEvent());
            }
            catch (Exception ex)
            {
                // IsPortOccupiedError treats any SocketException as an occupied port, so with
                // retry enabled every socket error during bind leads to PortWait instead of
                // Failed.
                if (EnableListenerPortRetry && IsPortOccupiedError(ex))
                {
                    // Warns only at the start of an outage; repeated retries stay quiet until
                    // Running clears the flag.
                    if (!_wasportoccupied)
                    {
                        _wasportoccupied = true;
                        Log.CreateWarning().WithHeader("R4996-03: HTTP server [" + this + "] local endpoint unavailable, wait ...").Submit();
                    }

                    QueueEvent(new ListenerPortOccupiedEvent());
                }
                else
                {
                    QueueErrorEvent(ex);
                }
            }

            return;
        }
        private bool IsPortOccupiedError(Exception ex)
        {
            bool check = false;

            if (ex is SocketException)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// A failure to stop is posted as an error event, which moves the server to Failed unless
        /// it is already Failed.
        /// </summary>
        private void DoStop()
        {
            try
            {
                Trace("M2373-27: HTTP server " + EndPoint + " stopping ...");
                _listener.Stop();
                Status("M2958-02: HTTP server " + EndPoint + " stopped.");
            }
            catch (Exception error)
            {
                Warning("W2373-18: HTTP server stop failed:\n" + error.ToSummaryString());
                QueueErrorEvent(error);
            }
            return;
        }

        /// <summary>
        /// AcceptClient handlers can refuse a client by setting CancelConnection. That exception is
        /// thrown so that the catch below closes the socket, and no context is created.
        /// </summary>
        private void ProcessClientDispatch(ClientDispatchEvent e)
        {
            NetworkClientValidationEventArgs p;
            var tcp = e.Client;

            try
            {
                p = new NetworkClientValidationEventArgs(tcp);
                AcceptClient?.Invoke(this, p);

                if (p.CancelConnection != null)
                {
                    throw p.CancelConnection;
                }

                // create connection.
                var si = HttpServerConnectionManager.GetInfo(tcp);
                // Turns off Nagle's algorithm on the client socket so that small writes are not
                // delayed.
                tcp.NoDelay = true;

                HttpContextLocal context;
                if (!UseContext5262)
                {
                    context = new HttpContext0Z0(Server, si, tcp);
                }
                else
                {
                    context = new HttpContext5262(Server, si, tcp);
                }

                // OnContextCreated runs before Start, so the contexts layer registers the context
                // before it processes any traffic.
                OnContextCreated(context);

                context.Start();
            }
            catch (Exception error)
            {
                Warning("W2373-19: HTTP server dispatch failed:\n" + error.ToSummaryString(), error);
                tcp?.Close();
            }
            return;
        }

        #endregion
    }
}
