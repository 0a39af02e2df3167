using System;
using System.IO;
using System.Net.Sockets;
using Common;
using System.Threading.Tasks;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.Implementation.Context
{
/// <summary>
/// Handles client context state implementation of raw socket communication and switching ...
/// </summary>
public abstract class HttpContext071RawIO : HttpContext070Security, IRawSocketContext
{
    /// <summary>
    /// An upgrade is pending once ProcessProtocolUpgrade has recorded a service.
    /// </summary>
    protected override bool IsProtocolSwitching { get { return RawSocketService != null; } }

    protected IRawSocketService RawSocketService { get { return _pendingupgrade?.Service; } }

    private ProtocolUpgradeEvent _pendingupgrade = null;

    // implementation ...

    Stream IRawSocketContext.Socket { get { return IO; } }

    /// <summary>
    /// Reflects the last socket operation, not a live probe.
    /// </summary>
    bool IRawSocketContext.IsConnected { get { bool cv = Client.Connected; return cv; } }

    /// <summary>
    /// Initialize constructor and events.
    /// </summary>
    public HttpContext071RawIO()
    {
        // create processors and event handlers ...

        AddHandler<ProtocolUpgradeEvent>(ProcessProtocolUpgrade);
        AddHandler<ProtocolSwitchEvent>(ProcessProtocolSwitch);
    }

    /// <summary>
    /// Implements 'RawSocketService' IRawSocketContext methods ...
    /// </summary>
    /// <param name="service">The raw socket service to switch to.</param>
    /// <param name="parameter">The raw socket service parameter.</param>
    Task IRawSocketContext.SwitchToRawMode(IRawSocketService service, Object parameter)
    {
        // The returned task completes once the event loop has accepted or rejected the switch; the
        // real switch happens after the response finishes.
        ProtocolUpgradeEvent upgrade = new ProtocolUpgradeEvent(service, parameter);

        QueueEvent(upgrade);

        return upgrade.Task;
    }

    void IRawSocketContext.SetTimeout(Object key, Double timeout, Action callback) { S.Timers.SetTimeout(key, timeout, callback); }

    void IRawSocketContext.ClearTimeout(Object key) { S.Timers.CancelTimeout(key); }

    void IRawSocketContext.ExtendSession() { SetContextTimer( HttpContextLocal.RawSocketKeepAliveInterval ); }

    /// <summary>
    /// Enter raw mode ...
    /// </summary>
    protected override void OnEnterRawMode()
    {
        try
        {
            // Runs in RawMode after ProtocolSwitchEvent; a service failure is terminal.
            RawSocketService.Start(this, _pendingupgrade.Parameter);

            // The idle timer resets to RawSocketKeepAliveInterval, and ExtendSession renews it.
            SetContextTimer( HttpContextLocal.RawSocketKeepAliveInterval ); // <-- minimum of 1 minute of idle time (default) ...
        }
        catch (Exception error)
        {
            Warning(true, "E4485-06: raw socket service notification error.", error);

            QueueEvent(new TerminalErrorEvent(error));
        }
    }

    /// <summary>
    /// Exit raw mode ...
    /// </summary>
    protected override void OnExitRawMode()
    {
        try
        {
            // Stop runs before Dispose; errors are only logged because the connection is already
            // leaving raw mode.
            RawSocketService.Stop(this);

            (RawSocketService as IDisposable)?.Dispose();
        }
        catch ( Exception error )
        {
            Warning( true , "E4485-07: raw socket service notification error." , error );
        }
    }

    private void OnRawServiceClosed(Object sender, EventArgs e)
    {
        // this method will execute asynchronously from raw-mode code ...

        QueueEvent(new CloseEvent("R4690-03: raw-service-trigger"));
    }

    /* ---------------------------------------------------------------------------------------------------------
        prepare raw mode protocol upgrade ... this event will be posted from raw service initialization thread ...

            mild risk of thread interleaving causing a closed event to come in too soon to state machine,
            but also this raw processing thread could outlive the life of the service ...

    */

    private void ProcessProtocolUpgrade(ProtocolUpgradeEvent e)
    {
        // prepare exception variable ...

        Exception exception = null;
        
        // try-catch ...

        try
        {
            // switch to raw mode when possible ...

            if (State is ICanExecute) // <-- currently executing state ...
            {
                // Only accepted while a request executes, so the switch takes place after this
                // response completes.
                _pendingupgrade = e;

                // The service's Closed event closes the connection through the event loop.
                RawSocketService.Closed += OnRawServiceClosed;

                TraceDebug( Verbose , "M4484-04: raw socket protocol [" + e.Service?.ToString() + "] selected." );
            }

            // exception otherwise ...

            else throw new InvalidOperationException("E4485-03: protocol selection not allowed in current state [" + State?.ToString() + "].");
        }

        // catch protocol problem ...

        catch (Exception e1) { exception = e1; }

        // release service requesting thread ...

        e.Complete(exception); // <-- expecting sock mode or failure ...
    }

    /* ---------------------------------------------------------------------------------------------------------
        complete raw mode protocol upgrade (after method or action sent response) ...
    */

    private void ProcessProtocolSwitch(ProtocolSwitchEvent e)
    {
        // change to raw mode when possible ...

        if ( State is Completed ) SetState( new RawMode() );

        else ReportUnhandledEvent( e );
    }
}
}
