/*
 * Maps a workspace as a drive through a provider, run as an event-driven state machine. Start and
 * Stop queue waitable events and return their tasks. Handlers move the object through Initial,
 * Mapping, Mapped, Unmapping, NotMapped, Failed and Final. The connect and disconnect work posts
 * ReadyEvent, CloseEvent or ErrorEvent back onto the same queue. Callers waiting on a start or a
 * stop are parked in two waiter queues, and OnEnterState releases them when it enters a state that
 * settles them. Dispose marks the object and drives it to Final through a stop.
 */
using System.Threading.Tasks;

using Common;
using Common.Stateful;

using DORLERIA.Shell.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Collections;
using DORLERIA.Exceptions;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using DORLERIA.Shell.Mapping;

namespace DORLERIA.Shell.Mapping
{
    internal class DriveMapping : StatefulObject, IAONDriveMapping
    {
        #region Properties

        public DORLERIA.Shell.Data.DriveMappingParameters Parameters { get; }

        /// <summary>
        /// Start and stop events that cannot finish at once wait here until a later state settles
        /// them, with null for success or with the exception that failed them.
        /// </summary>
        private readonly WaitableEventQueue<StartEvent> _startwaiters = new();
        private readonly WaitableEventQueue<StopEvent>  _stopwaiters  = new();
                                                      
        #endregion

        #region Lifecycle

        public DriveMapping( DriveMappingParameters p )
        {
            Parameters = p;

            AddHandler<StartEvent>( ProcessStart );
            AddHandler<StopEvent>( ProcessStop );

            AddHandler<ErrorEvent>( ProcessError );
            AddHandler<ReadyEvent>( ProcessReady );
            AddHandler<WorkspaceClosedEvent>( ProcessWorkspaceClosed );
            AddHandler<CloseEvent>( ProcessClose );
        }

        protected override bool ShowEvents => true;

        protected override void Dispose( bool disposing )
        {
            // Must be set before the stop is queued, because the stop and close handlers check it
            // to go to Final instead of staying in or returning to NotMapped.
            _wasdisposed = true;

            var t = QueueEvent( new StopEvent() );
            // Blocks the disposing thread until the queued stop event has been completed.
            t.Wait();
        }

        private bool _wasdisposed = false;

        #endregion

        #region Operations

        public Task Start()
        {
            var t = QueueEvent( new StartEvent() );
            return t.Task;
        }


        public Task Stop()
        {
            var t = QueueEvent( new StopEvent() );
            return t.Task;
        }

        #endregion


        #region States

        protected override void OnEnterState( StatefulObject.StateBase snew )
        {
            base.OnEnterState( snew );

            // Entering Mapping starts the connect work. The other branches test the current State:
            // Mapped succeeds pending starts; Unmapping cancels them and begins the disconnect;
            // NotMapped succeeds pending stops; Failed fails both queues with its error; Final
            // fails both with ObjectDisposedException and then releases the base resources.
            if( snew is Mapping ){
                MapWork();
            } else
            if( State is Mapped ){
                _startwaiters.Complete( null );
            } else
            if( State is Unmapping unmapping ){
                _startwaiters.Complete( new OperationCanceledException() );
                UnMapWork( unmapping.Trigger );
            } else
            if( State is NotMapped notmapped ){
                _stopwaiters.Complete( null );
            } else
            if( State is Failed failed ){
                _startwaiters.Complete( failed.Error );
                _stopwaiters.Complete( failed.Error );
            } else
            if( State is StatefulObject.Final ){
                var error =  new ObjectDisposedException( "DriveMapping" );
                _startwaiters.Complete( error );
                _stopwaiters.Complete( error );
                base.Dispose( true );
            }
        }


        private void ProcessStart( StartEvent e )
        {
            bool  waiting = false;
            Exception error = null;

            try {
                // Mapping begins only from Initial. A start during Mapping waits for the outcome,
                // a start while Mapped succeeds at once, and a start in any other state fails the
                // task with InvalidOperationException, so a mapping that has been stopped cannot
                // be started again.
                if( State is Initial initial ){
                    SetState( new Mapping() );
                }

                if( State is Mapping ){
                    waiting = _startwaiters.Enqueue( e );
                } else
                if( State is Mapped ){
                } else {
                    throw new InvalidOperationException( $"E5263-07: can not start mapper in state [{State?.ToString()}]." );
                }
            } catch( Exception x ){
                error = x;
            }

            // An event that was not parked in a waiter queue is completed here, with the caught
            // error or with null.
            if( !waiting ){
                e.Complete( error );
            }
        }

        private void ProcessStop( StopEvent e )
        {
            bool  waiting = false;
            Exception error = null;

            try {
                // Initial and NotMapped complete the stop at once and go to Final only when
                // disposing. Mapping is cancelled and the stop waits: the connect work is left to
                // finish, and ProcessReady then routes to Unmapping. Mapped begins Unmapping with
                // the connection's ReadyEvent. Failed accepts a stop only when disposing;
                // otherwise the stop fails.
                if( State is Initial initial ){
                    if( _wasdisposed ){
                        SetState( new StatefulObject.Final() );
                    }
                } else
                if( State is Mapping mapping ){
                    mapping.CancellationSource.Cancel();
                    waiting = _stopwaiters.Enqueue( e );
                } else
                if( State is Mapped mapped ){
                    SetState( new Unmapping( mapped.Trigger ) );
                    waiting = _stopwaiters.Enqueue( e );
                } else
                if( State is Unmapping unmapping ){
                    waiting = _stopwaiters.Enqueue( e );
                } else
                if( State is NotMapped notmapped ){
                    if( _wasdisposed ){
                        SetState( new StatefulObject.Final() );
                    }
                } else
                if( State is Failed && _wasdisposed ){
                    SetState( new StatefulObject.Final() );
                } else {
                    throw new InvalidOperationException( $"E5263-08: can not stop mapper in state [{State?.ToString()}]." );
                }
            } catch( Exception x ){
                error = x;
            }

            if( !waiting ){
                e.Complete( error );
            }
        }


        private void ProcessReady( ReadyEvent e )
        {
            if( State is Mapping mapping ){
                // A ready event that arrives after a stop cancelled Mapping still carries the live
                // connection, so it goes to Unmapping to disconnect it instead of leaving it open.
                if( mapping.Cancellation.IsCancellationRequested ){
                    SetState( new Unmapping( e ) );
                } else {
                    SetState( new Mapped( e ) );
                }
            } else {
                ReportUnhandledEvent( e );
            }
        }


        private void ProcessWorkspaceClosed( WorkspaceClosedEvent e )
        {
            // A workspace that closes under a live mapping takes the same disconnect path as a
            // stop, reusing the stored ReadyEvent for the provider and handle.
            if( State is Mapped mapped ){
                SetState( new Unmapping( mapped.Trigger ) );
            } else {
                ReportUnhandledEvent( e );
            }
        }


        private void ProcessClose( CloseEvent e )
        {
            // The disconnect has finished: go to Final when disposing, or else to NotMapped, which
            // releases pending stops.
            if( State is Unmapping unmapping ){
                if( _wasdisposed ){
                    SetState( new StatefulObject.Final() );
                } else {
                    SetState( new NotMapped() );
                }
            } else {
                ReportUnhandledEvent( e );
            }
        }


        private void ProcessError( ErrorEvent e )
        {
            // The first error wins; later errors, and any error once Final, are only reported.
            if( State is not Failed && State is not StatefulObject.Final ){
                SetState( new Failed( e.Error ) );
            } else {
                ReportUnhandledEvent( e );
            }
        }

        #endregion

        #region States

        private class Mapping : StatefulObject.StateBase
        {
            #region Properties

            /// <summary>
            /// Cancelled by a stop during mapping and checked when the ready event arrives.
            /// </summary>
            public CancellationTokenSource CancellationSource { get; } = new();
            public CancellationToken Cancellation => CancellationSource.Token;

            #endregion
        }


        private class Mapped : StatefulObject.StateBase
        {
            #region

            /// <summary>
            /// Keeps the provider and handle of the live connection so that Unmapping can
            /// disconnect it.
            /// </summary>
            public ReadyEvent Trigger { get; }

            public Mapped( ReadyEvent trigger )
            {
                Trigger = trigger;
            }

            #endregion
        }


        private class Unmapping : StatefulObject.StateBase
        {
            #region

            public ReadyEvent Trigger { get; }

            public Unmapping( ReadyEvent trigger )
            {
                Trigger = trigger;
            }

            #endregion
        }

        private class NotMapped : StatefulObject.StateBase
        {
        }

        private class Failed : StatefulObject.StateBase
        {
            #region Construction

            public Exception Error { get; }

            public Failed( Exception error )
            {
                Error = error;
            }

            #endregion
        }

        #endregion

        #region Events

        private class StartEvent : StatefulObject.WaitableEventTaskBase<int>
        {
        }

        private class StopEvent : StatefulObject.WaitableEventTaskBase<int>
        {
        }


        private class ReadyEvent : EventBase
        {
            #region

            /// <summary>
            /// The value Connect returned, passed back unchanged to the provider's Disconnect.
            /// </summary>
            public object            Handle   { get; }

            public IDriveMappingProvider Provider { get; }

            public ReadyEvent( IDriveMappingProvider provider, object handle )
            {
                Provider = provider;
                Handle    = handle;
            }

            #endregion
        }

        private class CloseEvent : EventBase
        {
        }

        private class WorkspaceClosedEvent : EventBase
        {
        }

        private class ErrorEvent : EventBase
        {
            #region Construction

            public Exception Error { get; }

            public ErrorEvent( Exception error )
            {
                Error   = error;
            }

            #endregion
        }

        #endregion

        #region Work

        private IDriveMappingProvider Provider { get; set; }


        /// <summary>
        /// Runs as async void when Mapping is entered, so any exception inside the try, including a
        /// missing workspace, becomes an ErrorEvent instead of escaping. On success it posts a
        /// ReadyEvent.
        /// </summary>
        private async void MapWork()
        {
            try {
                if( !DORLERIAWorkspaceManager.TryLookup( Parameters.WorkspaceKey, out var workspace ) )
                {
                    throw new ApplicationException( $"E5263-11: workspace {Parameters.WorkspaceKey.Quote()} not found." );
                }

                // Each mapping attempt adds a handler that queues WorkspaceClosedEvent; that event
                // is handled only while Mapped and is reported as unhandled otherwise.
                workspace.WorkspaceClosed += (sender,args)=>QueueEvent( new WorkspaceClosedEvent() );

                var provider = DORLERIADriveMapper.GetProviderForWorkspace( workspace, Parameters.Provider );
                var handle   = await provider.Connect( workspace, Parameters );

                QueueEvent( new ReadyEvent( provider, handle ) );
            } catch( Exception error )
            {
                QueueEvent( new ErrorEvent( error ) );
            }
        }


        /// <summary>
        /// Runs synchronously inside the state entry. Success posts CloseEvent; failure posts
        /// ErrorEvent, which moves the object to Failed.
        /// </summary>
        private void UnMapWork( ReadyEvent trigger )
        {
            try {
                trigger.Provider.Disconnect( trigger.Handle );

                QueueEvent( new CloseEvent() );
            } catch( Exception error )
            {
                QueueEvent( new ErrorEvent( error ) );
            }
        }

        #endregion
    }
}
