/*
 * Runs a filesystem provider on a dedicated background thread, under a stateful event loop. Start
 * queues a StartEvent that moves Initial to Starting and parks the waitable event in
 * _startwaiters, and entering Starting starts the thread. The thread's first access to Service
 * locates, creates and configures the provider type, then calls its Run. When Run returns or
 * throws, the thread queues a ServiceTerminatedEvent. Dispose queues a DisposeEvent and waits
 * until the event loop has run the base disposal.
 */
using System;
using System.Reflection;
using System.Threading;
using Common;
using Common.Stateful;

namespace DORLERIA.Shell
{
    class FspServiceManager : StatefulObject, IDisposable
    {
        private readonly Thread _thread;
        
        /// <summary>
        /// Created on first access, which happens on the worker thread, so resolution errors
        /// surface there as a logged warning.
        /// </summary>
        private readonly Lazy<Interfaces.IFspProvider> _service;

        /// <summary>
        /// Holds StartEvents that are left incomplete while the service starts.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _startwaiters;

        private Interfaces.IFspProvider Service => _service.Value;

        private ICollectionManager Collections { get; }
        
        public FspServiceManager(ICollectionManager workspace)
        {
            Collections = workspace;
            _service = new Lazy<Interfaces.IFspProvider>(ValidateFspProvider);
            _startwaiters = new WaitableEventQueue<WaitableEvent>( );
            _thread = new Thread(BackgroundWorker);
            _thread.IsBackground = true;
            AddHandler<StartEvent>(ProcessStart);
            AddHandler<DisposeEvent>(ProcessDispose);
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(Diagnostics.AONFSPVerboseTraceFlag));

        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(Diagnostics.AONFSPEventsTraceFlag));

        private Interfaces.IFspProvider ValidateFspProvider()
        {
            const string AONDLLName = "dorleria.winfsp";
            const string DORLERIATypeName = "DORLERIA.WinFSP.AONFSService";

            Interfaces.IFspProvider R;
            Type T;

            try
            {
                // Resolution order: the partial type resolver, then the executing assembly, then
                // the named assembly loaded by name.
                if (PartialTypeResolver.TryResolve(DORLERIATypeName, null, out T) == false)
                {
                    if (Assembly.GetExecutingAssembly().GetType(DORLERIATypeName) is Type U)
                        T = U;
                    else if (Assembly.Load(AONDLLName).GetType(DORLERIATypeName) is Type V)
                        T = V;
                    else
                        throw new ApplicationException("E5132-10: DORLERIA driver FSP type [" + DORLERIATypeName + "] not found.");
                }
            }
            catch (Exception e)
            {
                // Any lookup or load failure, including the not-found case, is rethrown as
                // NotSupportedException with the original as the inner exception.
                throw new NotSupportedException("E4645-28: DORLERIA driver for FSP " + DORLERIATypeName.SQLIDQuote( ) +
                                                " unavailable [" + e.GetType( ).Name + "].", e);
            }

            // Needs a public parameterless constructor; the created object is cast to
            // IFspProvider.
            R = (Interfaces.IFspProvider)Activator.CreateInstance(T);
            R.Collections = Collections;
            
            // The mount point is always set to this fixed drive string.
            R.MountPoint = "X:";
            Trace(true, "M4645-26: DORLERIA using FSP provider [" + R?.ToString( ) +
                        "] drive " + R.MountPoint.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
            
            return R;
        }

        protected override void Dispose(bool disposing)
        {
            // Waits on the queued event, which ProcessDispose completes with any disposal error.
            QueueEvent(new DisposeEvent( )).Wait( );
        }

        public void Start()
        {
            QueueEvent(new StartEvent( ));
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            // In ProcessStart, Starting is entered only from Initial, so the thread is started
            // once.
            if (snew is Starting)
                _thread.Start( );
        }

        private void ProcessDispose(DisposeEvent e)
        {
            Exception error = null;

            try
            {
                // Base disposal runs on the event loop, and its exception is handed back through
                // the event instead of being thrown here.
                base.Dispose(true);
            }
            catch (Exception bad)
            {
                error = bad;
            }

            e.Complete(error);
        }

        private void ProcessStart(StartEvent e)
        {
            bool wait = false;
            Exception error = null;

            try
            {
                if (State is Initial)
                {
                    SetState(new Starting( ));
                    // When Enqueue returns true, the event stays pending in _startwaiters;
                    // otherwise, or in a wrong state, it is completed at once with any error.
                    wait = _startwaiters.Enqueue(e);
                }
                else if (State is Starting)
                    wait = _startwaiters.Enqueue(e);
                else
                    throw new InvalidOperationException("E4645-23: FSP cannot start in state [" + State + "].");
            }
            catch (Exception bad)
            {
                error = bad;
            }
            
            if (wait == false)
                e.Complete(error);
        }

        private class Starting : StateBase
        {
            public Starting() { }
        }

        private class Running : StateBase
        {
            public Running() { }
        }

        private void BackgroundWorker()
        {
            Trace(Verbose, "M4645-24: FSP worker starting ...");

            try
            {
                Service.Run( );
            }
            catch (Exception e)
            {   Warning(true, "W4645-27: DORLERIA service FSP failed: " + e.Message, e);
            }
            
            QueueEvent(new ServiceTerminatedEvent( ));

            Trace(Verbose, "M4645-24: FSP worker terminated.");
        }

        private class StartEvent : WaitableEventTaskBase<int>
        {
            public StartEvent() { }
        }

        private class DisposeEvent : WaitableEventTaskBase<int>
        {
            public DisposeEvent() { }
        }

        private class ServiceTerminatedEvent : EventBase
        {
            public ServiceTerminatedEvent() { }
        }
    }
}
