using System;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using Common;

namespace DORLERIA.Namespaces
{
    /// <summary>
    /// State is initial until it is started. Then it goes into started state.
    /// When no more synchronizers are available state goes into stopped. 
    /// When state is stopped, unboundable synchronizers could be deployed/bound.
    /// </summary>
    internal class SynchronizerCollection : ISynchronizerCollection
    {
        private enum SCState
        {
            initial = 0,
            started = 1,
            stopped = 2,
        }

        private readonly Dictionary<string, ISynchronizer> _dict;

        private SCState _state;

        /// <summary>
        /// Last loaded result, so CollectionLoadedEvent fires only on a change to loaded, not on
        /// every validation.
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// The synchronizer host.
        /// </summary>
        public ISynchronizerHost Host { get; }

        /// <summary>
        /// Each collection root (tag) path as an array including tag's name, extracted from rule name.
        /// </summary>
        public string[] Path { get; }

        /// <summary>
        /// Synchronizers with the collection.
        /// </summary>
        public IEnumerable<ISynchronizer> Synchronizers => _dict.Values;

        public SynchronizerCollection(ISynchronizerHost host, IEnumerable<string> path)
        {
            Host = host;
            Path = path.ToArray();

            // state
            _dict = new Dictionary<string, ISynchronizer>();
        }

        public override string ToString()
        {
            return GetType().Name + "(" + Path.ToPath() + ")";
        }

        protected void Warning(string message)
        {
            Log.Warning("{0}", message);
        }

        public void Add(ISynchronizer sy)
        {
            // A second synchronizer with an existing Name is ignored silently.
            if (!_dict.TryGetValue(sy.Name, out var sy1))
            {
                switch (_state)
                {
                    case SCState.initial:
                    case SCState.started:
                        {
                            _dict.Add(sy.Name, sy);
                        }
                        break;

                    default:
                        throw new InvalidOperationException("E2466-10: SYNC cannot add synchronizer in state [" + _state + "].");
                }

                // late addition should immediately be started
                if (_state == SCState.started)
                {
                    // Synchronizers added after Start would otherwise never start, since Start
                    // only starts those present while the state is initial.
                    sy.Start();
                }
            }
        }

        public void Start()
        {
            var queue = new Queue<SynchronizerEvent>();

            if (_state == SCState.initial)
            {
                // Start events are collected first and queued after the state change, so handlers
                // see the collection already started.
                foreach (var es in _dict.Values)
                {
                    queue.Enqueue(new SynchronizerStartEvent(es));
                }

                SetState(SCState.started);
            }

            while (queue.Any())
            {
                Host.QueueEvent(queue.Dequeue());
            }
        }

        public void Stop()
        {
            SetState(SCState.stopped);
        }

        private bool IsLoaded()
        {
            // An empty collection counts as loaded.
            return _dict.Values.Any(e => !e.IsLoaded) == false;
        }

        public void Validate()
        {
            var newLoaded = IsLoaded();

            if (newLoaded != _loaded)
            {
                _loaded = newLoaded;

                if (_loaded)
                {
                    // Only the change to loaded is announced; becoming not loaded again raises no
                    // event.
                    Host.QueueEvent(new CollectionLoadedEvent(this));
                }
            }
        }

        public void Push(ChangeSet cset)
        {
            foreach (var sy in _dict.Values)
            {
                sy.Push(cset);
            }
        }

        private void SetState(SCState snew)
        {
            if (_state != snew)
            {
                _state = snew;

                // when new state is stopped it means that no more synchronizers will
                // be added onto this collection. Notify them we are terminating.
                if (_state == SCState.stopped)
                {
                    // Sent once, on the first change to stopped; calling Stop again does nothing.
                    foreach (var sy in _dict.Values)
                    {
                        Host.ReportSynchronizerStopping(sy);
                    }
                }
            }
        }
    }
}
