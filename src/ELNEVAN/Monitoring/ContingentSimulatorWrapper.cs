/*
 * Runs a simulator's startup as a small state machine on the StatefulObject event queue. Start
 * queues a StartEvent, and its handler moves the object from Initial to Starting. Entering
 * Starting launches StartWork. StartWork builds a driver from the configuration, falling back to
 * the manifest's, then fills in the name, endpoints and parameters and awaits the driver's start.
 * It reports back only by queueing StartedEvent or ErrorEvent. Start events that arrive during
 * Starting are parked and completed together when Running or Failed is entered, with the failure's
 * exception if there was one.
 */
using System;
using System.Threading.Tasks;

using ELNEVAN.Simulation;

using BRIVOTEC.Contingent;

using Common;
using Common.Stateful;

using Interfaces = ELNEVAN.Monitoring.Abstract;

#nullable enable

namespace ELNEVAN.Monitoring
{
    internal class ContingentSimulatorWrapper :
        StatefulObject,
        IContingentSimulator
    {
        /// <summary>
        /// Start events parked while Starting. OnEnterState completes all of them at once, without
        /// error on Running or with the stored exception on Failed.
        /// </summary>
        private readonly WaitableEventQueue<StartEvent> _startwaiters;

        public ContingentSimulatorConfiguration? Configuration { get; set; }

        public IContingentManifest? Manifest { get; set; }

        public ContingentSimulatorWrapper()
        {
            _startwaiters = new WaitableEventQueue<StartEvent>();
            // Each event type is routed to its handler by the base class. These registrations must
            // exist before the first QueueEvent.
            AddHandler<StartEvent>(ProcessStart);
            AddHandler<StartedEvent>(ProcessStarted);
            AddHandler<ReadyEvent>(ProcessReady);
            AddHandler<ErrorEvent>(ProcessError);
        }
        #region Events

        protected override bool ShowEvents => true;

        /// <summary>
        /// The returned task belongs to the queued event, so an awaiting caller resumes only when
        /// ProcessStart completes it, either at once or later through _startwaiters.
        /// </summary>
        public Task Start() => QueueEvent(new StartEvent()).Task;

        public Task Stop() => QueueEvent(new StopEvent()).Task;


        /// <summary>
        /// The base runs first. StartWork is started without being awaited, so its outcome reaches
        /// the state machine only as a queued StartedEvent or ErrorEvent.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (snew is Starting) StartWork();
            else if (snew is Running) _startwaiters.Complete();
            else if (snew is Failed f) _startwaiters.Complete(f.Error);
        }
        #endregion
        #region Event-handlers

        /// <summary>
        /// From Initial the state becomes Starting and the check below then parks this first event
        /// too. In Running the event completes at once without error. In any other state, such as
        /// Failed or Final, it completes with an InvalidOperationException.
        /// </summary>
        private void ProcessStart(StartEvent e)
        {
            bool defer = false;
            Exception? error = null;
            try
            {
                if (State is Initial)
                    SetState(new Starting());
                if (State is Starting)
                    defer = _startwaiters.Enqueue(e);
                else if (State is not Running)
                    throw new InvalidOperationException($"E4778-14: can not start in state [{State}].");
            }
            catch (Exception x)
            {
                error = x;
            }
            // The event is completed here only if it was not parked; a null error means success.
            if (!defer)
                e.Complete(error);

        }

        /// <summary>
        /// Both StartedEvent and ReadyEvent move Starting to Running. In any other state they are
        /// only reported as unhandled.
        /// </summary>
        private void ProcessStarted(StartedEvent e)
        {
            if (State is Starting)
                SetState(new Running());
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessReady(ReadyEvent e)
        {
            if (State is Starting)
                SetState(new Running());
            else
                ReportUnhandledEvent(e);
        }

        /// <summary>
        /// An error in any state other than Failed or Final, including Running, enters Failed,
        /// which releases parked Start callers with this exception.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if (State is Failed || State is Final)
                ReportUnhandledEvent(e);
            else
                SetState(new Failed(e.Error));
        }

        #endregion
        #region States

        private class Starting : StateBase { }
        private class Running : StateBase { }

        /// <summary>
        /// Holds the exception that OnEnterState hands to every parked Start caller.
        /// </summary>
        private class Failed : StateBase
        {
            public Exception Error { get; }
            public Failed(Exception error) => Error = error;
        }

        #endregion
        #region Events
        private class StartEvent : WaitableEventTaskBase<int> { }

        private class StartedEvent : EventBase { }

        private class ReadyEvent : EventBase { }

        private class StopEvent : WaitableEventTaskBase<int> { }

        private class ErrorEvent : EventBase
        {
            public readonly Exception Error;
            public ErrorEvent(Exception error) => Error = error;
        }
        #endregion
        #region Work

        /// <summary>
        /// Every exception here is turned into an ErrorEvent, so failures surface through the
        /// Failed state rather than to the code that entered Starting.
        /// </summary>
        private async Task StartWork()
        {
            try
            {
                // An existing Configuration wins. Otherwise the manifest's configuration is stored
                // into Configuration, so later starts reuse it. Manifest must then be set.
                var simdescriptor = Configuration ?? (Configuration = Manifest!.SimulatorConfiguration);
                if (simdescriptor == null)
                    throw new NotSupportedException("E4778-17: simulator not supported.");

                Trace(true, "M4778-19: CUBE contingent simulator configuration:", Configuration.ToDebugString(),
                    Configuration.Parameters?.ToDebugString(),
                    Manifest.ToDebugString());

                IContingentSimulatorDriver? driver;
                // Only a resolvable runtime type reference yields a driver. The type is created
                // through its parameterless constructor. Every other configuration ends in an
                // exception.
                if (simdescriptor.RuntimeTypeReference != null && PartialTypeResolver.TryResolve(simdescriptor.RuntimeTypeReference, null, out var type))
                {
                    if (Activator.CreateInstance(type) is not IContingentSimulatorDriver test)
                        throw new NotSupportedException($"E4778-20: CUBE contingent simulator [{type.Name}] does not support interface.");

                    driver = test;
                }
                else if (simdescriptor.RuntimeTypeReference != null)
                    throw new ArgumentException($"E4778-19: simulator runtime class [{Configuration.RuntimeTypeReference}] was not found.");
                else if (simdescriptor.Executable != null)
                    throw new NotImplementedException($"TODO: simulator executable");
                else
                    throw new NotSupportedException("E4778-18: simulator configuration incomplete.");

                // The name, each manifest endpoint and the parameters are applied before Start, so
                // the driver starts with its full setup.
                driver.ContingentName = Manifest.ContingentName;

                foreach (var ep in Manifest.EndPoints)
                    driver.EndPoints.Add(ep);

                driver.SetParameters(Configuration.Parameters);

                Trace(true, LogSeverity.indication, $"M4778-21: CUBE simulator [{driver}] starting ...");

                await driver.Start();
                
                // StartedEvent is queued only after the driver's Start task has finished without
                // throwing.
                QueueEvent(new StartedEvent());
            }
            catch (Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }
        #endregion
    }
}
