/*
 * Runs a WinFSP file system provider on a dedicated background thread and tracks it with a state
 * machine of Initial, Starting, Running, Stopping, Stopped and Final. Start, Stop and Dispose
 * queue events whose tasks complete when the matching state is reached: start waiters on Running,
 * stop waiters on Stopped, and any left over fail with ObjectDisposedException on Final. The
 * provider type is resolved at runtime and created lazily, and its Started event feeds back into
 * the machine. When the worker's Run call returns or throws, ServiceTerminatedEvent moves the
 * machine to Stopped.
 */
using DORLERIA.Collections;
using DORLERIA.Diagnostics;
using DORLERIA.Interfaces;
using Common;
using Common.Stateful;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Drivers.WinFSP;

class WinFSPServiceManager : Common.Stateful.StatefulObject, IDisposable
{
    private readonly Thread _thread;
    /// <summary>
    /// Created on first access after Start, so a DriveLetter set before Start is the one the
    /// provider mounts.
    /// </summary>
    private readonly Lazy<IFspProvider> _service;
    private bool _disposed;

    private IFspProvider Service => _service.Value;
    public string DriveLetter { get; set; }
    public string ShareName { get; set; }
    private ICollectionManager Collections { get; }

    private readonly WaitableEventQueue<WaitableEvent> _startwaiters = new();
    private readonly WaitableEventQueue<WaitableEvent> _stopwaiters = new();

    public WinFSPServiceManager(ICollectionManager workspace)
    {
        // Drive X: is used unless DriveLetter is set.
        this.DriveLetter = "X:";
        this.Collections = workspace;
        _service = new(ValidateFspProvider);
        _thread = new(BackgroundWorker);
        // As a background thread, the worker does not keep the process alive.
        _thread.IsBackground = true;

        AddHandler<StartEvent>(ProcessStart);
        AddHandler<ServiceStartingEvent>(ProcessServiceStarting);
        AddHandler<ServiceStartedEvent>(ProcessServiceStarted);
        AddHandler<ServiceTerminatedEvent>(ProcessServiceTerminated);
        AddHandler<StopEvent>(ProcessStop);
        AddHandler<DisposeEvent>(ProcessDispose);
    }

    protected bool Verbose => Common.ClassTrace.IsTraceEnabled(typeof(AONFSPVerboseTraceFlag));

    protected override bool ShowEvents => Common.ClassTrace.IsTraceEnabled(typeof(AONFSPEventsTraceFlag));

    private IFspProvider ValidateFspProvider()
    {
        var svc = (IFspProvider)Activator.CreateInstance(GetProviderRuntimeType());
        svc.Collections = this.Collections;
        svc.MountPoint = this.DriveLetter;
        // Its Started event is the only way the machine moves from Starting to Running.
        svc.Started += OnServiceStarted;

        Trace(true, "M4645-26: DORLERIA using FSP provider [" + svc + "] drive " + svc.MountPoint.Quote() + ".");

        return svc;
    }

    private void OnServiceStarted(object sender, EventArgs e)
    {
        QueueEvent(new ServiceStartedEvent());
    }

    protected override void Dispose(bool disposing)
    {
        // Blocks until the DisposeEvent is completed; once ProcessDispose has set _disposed,
        // further calls do nothing.
        if (!_disposed)
            QueueEvent(new DisposeEvent()).Wait();
    }

    #region Instance API

    public Task Start() => QueueEvent(new StartEvent()).Task;
    public Task Stop() => QueueEvent(new StopEvent()).Task;

    #endregion

    #region Abstract

    protected override void OnEnterState(StateBase snew)
    {
        base.OnEnterState(snew);

        // Entering Starting launches the worker, which happens at most once because Start is
        // accepted only from Initial. Entering Stopping asks the provider to stop, so Run returns
        // and the worker's ServiceTerminatedEvent leads to Stopped, which completes the stop
        // waiters.
        if (snew is Starting)
            _thread.Start();

        else if (snew is Running)
            _startwaiters.Complete();

        else if (snew is Stopping)
            Service.Stop();

        else if (snew is Stopped)
            _stopwaiters.Complete();

        else if (snew is Common.Stateful.StatefulObject.Final)
        {
            // Waiters still pending when Final is reached fail with ObjectDisposedException before
            // the base object is disposed.
            var exception = new ObjectDisposedException(nameof(WinFSPServiceManager));

            _startwaiters.Complete(exception);
            _stopwaiters.Complete(exception);

            base.Dispose(true);
        }
    }

    #endregion

    #region Events

    private class Starting : StateBase { }
    private class Running : StateBase { }
    private class Stopping : StateBase { }
    private class Stopped : StateBase { }

    private class StartEvent : Common.Stateful.StatefulObject.WaitableEventTaskBase<int> { }
    private class StopEvent : Common.Stateful.StatefulObject.WaitableEventTaskBase<int> { }
    private class DisposeEvent : Common.Stateful.StatefulObject.WaitableEventTaskBase<int> { }
    private class ServiceStartingEvent : Common.Stateful.StatefulObject.EventBase { }
    private class ServiceStartedEvent : Common.Stateful.StatefulObject.EventBase { }
    private class ServiceTerminatedEvent : Common.Stateful.StatefulObject.EventBase { }

    #endregion

    #region Event Handlers

    /// <summary>
    /// From Starting or Running, the dispose event joins the stop waiters, but Final follows at
    /// once. Those waiters are therefore completed from the Final branch of OnEnterState rather
    /// than on Stopped. In other states the event is completed directly.
    /// </summary>
    private void ProcessDispose(DisposeEvent e)
    {
        var ok = default(bool);

        _disposed = true;

        if (State is Starting || State is Running)
        {
            SetState(new Stopping());
            ok = _stopwaiters.Enqueue(e);
        }

        if (!(State is Final))
            SetState(new Final());

        if (!ok)
            e.Complete();
    }

    /// <summary>
    /// A start in Initial moves to Starting, and further starts while Starting wait with the first.
    /// In any other state, Running included, the event fails with E4645-23.
    /// </summary>
    private void ProcessStart(StartEvent e)
    {
        var ok = default(bool);
        var x = default(Exception);

        try
        {
            if (State is Initial)
            {
                SetState(new Starting());

                ok = _startwaiters.Enqueue(e);
            }
            else if (State is Starting)
                ok = _startwaiters.Enqueue(e);
            else
                throw new InvalidOperationException("E4645-23: FSP cannot start in state [" + State + "].");
        }
        catch (Exception ex) { x = ex; }

        if (!ok)
            e.Complete(x);
    }

    /// <summary>
    /// Stop is acted on only in Running; elsewhere it is reported as unhandled and completed at
    /// once without an error.
    /// </summary>
    private void ProcessStop(StopEvent e)
    {
        var ok = default(bool);

        if (State is Running)
        {
            SetState(new Stopping());

            ok = _stopwaiters.Enqueue(e);
        }
        else
            ReportUnhandledEvent(e);

        if (!ok)
            e.Complete();
    }

    private void ProcessServiceStarting(ServiceStartingEvent e)
    {
    }

    /// <summary>
    /// A Started signal outside Starting, for example after a stop began, is reported and ignored.
    /// </summary>
    private void ProcessServiceStarted(ServiceStartedEvent e)
    {
        if (State is Starting)
            SetState(new Running());
        else
            ReportUnhandledEvent(e);
    }

    private void ProcessServiceTerminated(ServiceTerminatedEvent e)
    {
        // This is entered after any return of Run, including one where Run threw, so a failure
        // during Starting fails the start waiters and leads to Stopped.
        if (State is Starting)
            _startwaiters.Complete(new InvalidOperationException("E4645-29: FSP service terminated while starting."));

        SetState(new Stopped());
    }

    #endregion

    #region Background

    private void BackgroundWorker()
    {
        // Stays -1 in the trace when Run throws.
        var reason = -1;

        Trace(Verbose, "M4645-24: FSP worker starting ...");

        try
        {
            QueueEvent(new ServiceStartingEvent());
            reason = Service.Run();
        }
        catch (Exception x) { Warning(true, "W4645-27: FSP worker failed: " + x.Message, x); }

        QueueEvent(new ServiceTerminatedEvent());
        Trace(Verbose, "M4645-24: FSP worker terminated (" + reason + ").");
    }

    #endregion

    #region Helper

    /// <summary>
    /// Looks the type up through PartialTypeResolver, then in the executing assembly, then by
    /// loading the assembly named by pname. Every failure, the not-found case included, is rethrown
    /// as NotSupportedException E4645-28 wrapping the cause.
    /// </summary>
    private static Type GetProviderRuntimeType()
    {
        Type type;
        var pname = "dorleria.winfsp";
        var tname = "DORLERIA.Drivers.WinFSP.DORLERIAWinFSPService";

        try
        {
            if (!PartialTypeResolver.TryResolve(tname, null, out type))
            {
                if (Assembly.GetExecutingAssembly().GetType(tname) is not null and var local)
                    type = local;

                else if (Assembly.Load(pname).GetType(tname) is not null and var remote)
                    type = remote;
                else
                    throw new ApplicationException("E5132-10: DORLERIA driver FSP type [" + tname + "] not found.");
            }
        }
        catch (Exception x)
        {
            throw new NotSupportedException("E4645-28: DORLERIA driver for FSP " + tname.SQLIDQuote() + " unavailable [" + x.GetType().Name + "].", x);
        }

        return type;
    }

    #endregion
}
