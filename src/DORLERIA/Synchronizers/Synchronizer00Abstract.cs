/*
 * Base for synchronizers: declares the state and event classes, the pull states and the abstract
 * operations that subclasses implement, and supplies tracing, disposal and the Loaded event. Each
 * instance takes a sequence number from a shared counter, and ToString uses it to tell instances
 * apart in logs. Subclasses override the empty hooks and Dispose(bool) to add behavior.
 */
using System;
using System.Threading;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using Common;
using Common.Stateful;

namespace DORLERIA.Synchronizers
{
    public abstract class Synchronizer00Abstract : ISynchronizer, IServiceProvider, IDisposable
    {
        #region Setup

        public bool Verbose;

        protected const double AggregateFlushInterval = 1;  // ie. 1 second

        /// <summary>
        /// Read once per instance at construction, unlike ShowState and ShowEvents, which check the
        /// trace flag again on every access.
        /// </summary>
        protected bool ShowChangeSet = ClassTrace.IsTraceEnabled(typeof(Diagnostics.NamespaceChangeSetTraceFlag));

        private static int _seqseed = 0;

        private int _sequence;

        /// <summary>
        /// Interlocked.Increment keeps the numbers unique across threads; the first instance gets
        /// 1, so ToString yields, for example, "ControlledSynchronizer(1)".
        /// </summary>
        protected Synchronizer00Abstract() => _sequence = Interlocked.Increment(ref _seqseed);

        protected abstract Common.TimerScheduler Scheduler { get; }

        #endregion
        #region State

        protected enum PullState
        {
            Inactive,
            Working,
            Again,
            Stop
        }

        public bool ShowState => ClassTrace.IsTraceEnabled(typeof(Diagnostics.SynchronizerStateTraceFlag));

        public bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(Diagnostics.SynchronizerEventsTraceFlag));

        protected abstract PullState SPull { get; }

        /// <summary>
        /// State and event objects print as their class name in trace output.
        /// </summary>
        protected abstract class SynchronizerState
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        protected class Initial : SynchronizerState { }

        protected class Loading : SynchronizerState { }

        protected class Running : SynchronizerState { }

        protected class Stopping : SynchronizerState { }

        protected class Final : SynchronizerState { }

        #endregion
        #region Events

        protected abstract class SynchronizerEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        protected class StartEvent : SynchronizerEvent { }

        protected class StopEvent : SynchronizerEvent { }

        protected class DisposeEvent : SynchronizerEvent { }

        protected class PushEvent : SynchronizerEvent
        {
            public readonly ChangeSet CS;
            public PushEvent(ChangeSet cs) { CS = cs; }
        }

        protected class PullInitiateEvent : SynchronizerEvent { }

        protected class PullCompletedEvent : SynchronizerEvent { }

        protected class ErrorEvent : SynchronizerEvent
        {
            public readonly Exception Error;
            public ErrorEvent(Exception error) { Error = error; }
        }

        protected class FlushAggregateEvent : SynchronizerEvent { }

        #endregion

        protected abstract void ProcessPullInitiate(PullInitiateEvent e);
        public abstract long PullCounter { get; }

        public abstract void Start();
        public abstract void Push(ChangeSet cset);
        public abstract void Stop();

        protected abstract bool ShouldChangeSetBeInstalled(ChangeSet cset);
        protected abstract void InstallChangeSet(ChangeSet cset);
        public abstract string Name { get; }
        public abstract bool IsLoaded { get; }
        public virtual AttributeName BindingName => null;
        public virtual IInterchange Interchange => null;
        public string[] Path => Collection.Path;


        public event EventHandler Loaded;
        public abstract ISynchronizerCollection Collection { get; }
        public abstract object Repository { get; }
        public abstract IChangeSetStore Store { get; }
        /// <summary>
        /// Throws InvalidCastException when the collection host does not implement INamespaceIO.
        /// </summary>
        public INamespaceIO IO => (INamespaceIO)Collection.Host;
        public string URI => Store.Location;
        public override string ToString() => GetType( ).Name + "(" + _sequence + ")";
        /// <summary>
        /// Logs only when Verbose is set, and prefixes the instance name padded to 30 characters so
        /// that messages line up.
        /// </summary>
        protected void Trace(string format, params object[] args)
        {
            if (Verbose)
                Log.Debug("[" + ToString( ).PadRight(30) + "] " + format, args);
        }

        /// <summary>
        /// Logs the change set as XML under a header when the change-set trace flag was on at
        /// construction; a null set yields null data.
        /// </summary>
        protected void TraceChangeSet(ChangeSet cset, string message)
        {
            if (ShowChangeSet)
                Log.CreateHighlight( )
                .WithHeader("[{0,-30}] {1}", this, message)
                .WithData(cset?.ToXml( )).Submit( );
        }

        /// <summary>
        /// Warnings are logged regardless of Verbose.
        /// </summary>
        protected void Warning(string format, params object[] args)
        {
            Log.Warning(format, args);
        }

        /// <summary>
        /// No services are provided by default; every type yields null.
        /// </summary>
        public virtual object GetService(Type stype)
        {
            return null;
        }

        /// <summary>
        /// Subclasses put their cleanup in Dispose(bool); this entry point suppresses finalization
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // nothing.
        }

        protected void TriggerLoaded()
        {
            // Raises Loaded synchronously on the calling thread with empty event arguments;
            // nothing happens when there are no subscribers.
            Loaded?.Invoke(this, new EventArgs( ));
        }

        /// <summary>
        /// Empty by default; subclasses override the ones they need.
        /// </summary>
        protected virtual void OnEnterLoading() { }
        protected virtual void OnPullCompleted() { }
        protected virtual void OnEnterStopping() { }
        protected virtual void OnEnterFinal() { }
    }
}
