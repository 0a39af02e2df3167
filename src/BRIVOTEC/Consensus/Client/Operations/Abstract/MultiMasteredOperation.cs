/*
 * Runs a batch of mastered sub-operations through the context with bounded concurrency.
 * Sub-operations are queued with AddPending while the batch is still Initial; FlushPending then
 * moves it to Working and starts up to MaximumParallelism of them. Each finished one moves to the
 * completed list and frees a slot for the next queued one, and when nothing is pending or active,
 * OnCompleted sets Succeeded. An exception from executing any sub-operation fails the batch.
 */
using System;
using System.Collections.Generic;
using BRIVOTEC.Consensus.Client.Abstract;

namespace BRIVOTEC.Consensus.Client.Operations.Abstract
    {
    public abstract class MultiMasteredOperation<O> : Operation
        where O : MasteredOperation
        {
        private readonly Queue<O> _pending;
        private readonly List<O> _completed;
        private readonly HashSet<O> _active;
        protected virtual int MaximumParallelism => 2;
        protected IEnumerable<O> OperationsCompleted => _completed;

        /// <summary>
        /// Queued sub-operations are registered here so they are disposed together with this
        /// operation.
        /// </summary>
        protected virtual Common.DisposalContext Disposal { get; } = new Common.DisposalContext(true);

        public MultiMasteredOperation()
            {
            _active = new HashSet<O>();
            _pending = new Queue<O>();
            _completed = new List<O>();
            }

        protected override void Dispose(Boolean disposing)
            {
            Disposal.Dispose();
            base.Dispose(disposing);
            }

        protected void AddPending(IEnumerable<O> ops)
            {
            // Adding after the batch has started throws.
            if (!(State is Initial)) { throw new InvalidOperationException("E5244-08: already working."); }
            lock (this._syncroot)
                {
                // note that disposing the operation does not orphan the operation results
                // any results from the operations should also be disposed, e.g. GET must dispose result streams
                // but they may also be passed off to other operations, e.g. APPEND/UPDATE result streams must not
                // be disposed because they are the source streams for new objects
                this.Disposal.AddDisposal(ops);
                lock (this._syncroot)
                    {
                    foreach (var op in ops) { _pending.Enqueue(op); }
                    }
                }
            }

        protected void FlushPending()
            {
            if (State is Initial) { SetState(new Working()); }
            Flush();
            }

        void Flush(O completeop = null)
            {
            var complete = false;
            var activate = new List<O>();
            // Slots are claimed under the lock, but the sub-operations are started outside it
            // because each completion re-enters Flush. Example: with the limit of 2 and five
            // queued, the first call starts two, and each completion starts one more until the
            // queue drains.
            lock (_syncroot)
                {
                if (completeop != null)
                    {
                    _active.Remove(completeop);
                    _completed.Add(completeop);
                    }
                while (0 < _pending.Count && _active.Count < MaximumParallelism)
                    {
                    var nextop = _pending.Dequeue();
                    activate.Add(nextop);
                    _active.Add(nextop);
                    }
                }
            foreach (var op in activate) { ExecuteOne(op); }
            // Completion is checked again after starting, so an empty batch succeeds on its first
            // flush; OnCompleted ignores later calls once Succeeded.
            lock (_syncroot) { complete = _pending.Count == 0 && _active.Count == 0; }
            if (complete) { OnCompleted(); }
            }

        private async void ExecuteOne(O op)
            {
            try
                {
                var executed = await Context.Execute(op);
                op = (O)executed;
                Flush(op);
                }
            catch (Exception e)
                {
                SetFailed(e);
                }
            }

        protected virtual void OnCompleted()
            {
            if (!(State is Succeeded))
                {
                SetState(new Succeeded());
                }
            }

        private class Working : StateBase
            {
            }
        }
    }
