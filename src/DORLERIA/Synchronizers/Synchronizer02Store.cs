/*
 * Outbound side of a synchronizer: pushed change sets are queued as PushEvent, aggregated and
 * published to the store. Change sets that allow aggregation are merged and flushed after a quiet
 * delay; any other change set flushes at once together with the pending aggregate. Published ids
 * are recorded, so the pull side skips installing them when the store returns them. Entering
 * Stopping queues a final flush, which then queues DisposeEvent to reach Final.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Namespaces;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Synchronizers
{
    public abstract class Synchronizer02Store : Synchronizer02Pull
    {
        /// <summary>
        /// Pending merged change set; only touched inside event processing, as AggregateChange
        /// checks.
        /// </summary>
        private ChangeSet _aggregatecs;

        /// <summary>
        /// Locked because the pull task reads it while event processing adds to it.
        /// </summary>
        private readonly HashSet<string> _stored = new HashSet<string>();

        protected Synchronizer02Store()
        {
            AddHandler<PushEvent>(ProcessPush);
            AddHandler<FlushAggregateEvent>(ProcessFlushAggregate);
        }

        protected override void OnEnterLoading()
        {
            base.OnEnterLoading();

            // Entering Loading binds store notifications and requests the initial pull whose
            // completion moves the state to Running.
            RegisterNamespaceEvents();
            QueueEvent(new PullInitiateEvent());
        }

        protected override bool ShouldChangeSetBeInstalled(ChangeSet cset)
        {
            lock (_stored)
            {
                // Change sets this synchronizer published itself come back from the store on pull
                // and are skipped here.
                return !_stored.Contains(cset.ID);
            }
        }

        protected override void OnEnterStopping()
        {
            base.OnEnterStopping();

            // start async flush
            QueueEvent(new FlushAggregateEvent());
        }

        // === [ EVENT PROCESSSING ] ===========================================

        private void ProcessPush(PushEvent e)
        {
            var scs = e.CS;

            TraceChangeSet(scs, "M2444-55: SYNC change " + scs.ID.To20String() + " push ...");

            try
            {
                // ToList runs the lazy iterator now, inside the try and inside event processing,
                // so its validation and errors happen here.
                var agg = AggregateChange(scs).ToList();

                foreach (var cs in agg)
                {
                    StoreChangeSet(cs);
                }
            }
            catch (Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }

        private void ProcessFlushAggregate(FlushAggregateEvent e)
        {
            try
            {
                if (_aggregatecs is ChangeSet csto)
                {
                    // Cleared before storing so that a failing store does not leave the aggregate
                    // to be flushed again.
                    _aggregatecs = null;

                    csto.Freeze();

                    // Cancels the pending delayed flush, since this one already took the
                    // aggregate.
                    Scheduler.CancelTimeout(this);

                    StoreChangeSet(csto);
                }

                // The flush also serves as the last step of stopping: once it has run, dispose
                // moves Stopping to Final.
                if (State is Stopping)
                {
                    QueueEvent(new DisposeEvent());
                }
            }
            catch (Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }

        // === [ CONVERGENCE MACHINERY ] =======================================

        private void StoreChangeSet(ChangeSet tobestored)
        {
            var stored = false;

            lock (_stored)
            {
                // Add returns false for a duplicate id, which gives the warning below instead of a
                // second publish.
                stored = _stored.Add(tobestored.ID);
            }

            if (stored)
            {
                tobestored = CommitDynamicContent(tobestored);

                // push always have external source
                Store.Publish(tobestored, null);

                TraceChangeSet(tobestored, "M2444-05: SYNC change " + tobestored.ID.To20String() + " published.");
            }
            else
            {
                Warning("W2444-10: SYNC change " + tobestored.ID.To20String() + " was already stored.");
            }
        }

        private ChangeSet CommitDynamicContent(ChangeSet tobestored)
        {
            ChangeSet mergedcs;
            INamespaceWithContainerSupport containernamespace;

            mergedcs = tobestored.Freeze();

            // Pending writes need a container-capable namespace to commit them; otherwise the push
            // fails.
            if (mergedcs.HasPendingWrites(false))
            {
                containernamespace = IO as INamespaceWithContainerSupport;
                if (containernamespace != null)
                {
                    mergedcs = containernamespace.CommitPendingWrites(mergedcs);
                }
                else
                {
                    throw new NotSupportedException("E2465-01: SYNC namespace [" + IO + "] does not support container, dynamic locator was not applicable.");
                }

                // Any pending write left after committing is an error, so nothing uncommitted is
                // published.
                if (mergedcs.HasPendingWrites(true))
                {
                    throw new InvalidOperationException("E2465-02: SYNC namespace dynamic locator(s) were not commited.");
                }
            }

            return mergedcs;
        }

        /// <summary>
        /// Quiet period in seconds before an aggregated change set is flushed.
        /// </summary>
        private const double CC_AGGREGATE_DELAY_SEC = 1.0;

        private IEnumerable<ChangeSet> AggregateChange(ChangeSet cset)
        {
            ValidateInEventProcessing();

            // aggregate the change-sets, if uninterrupted for some time 
            // the result will become our final change-set into convergence
            // store chain.
            if (cset.AllowAggregate)
            {
                // Merges into the pending aggregate and schedules a flush under this
                // synchronizer's key; nothing is yielded, so nothing is stored yet.
                _aggregatecs = CombineAggregate(_aggregatecs, cset);

                TraceChangeSet(cset, "M2444-07: SYNC change " + _aggregatecs.ID.To20String()+ " aggregated " + cset.ID.To20String());
                
                Scheduler.SetTimeout(this, CC_AGGREGATE_DELAY_SEC, () => QueueEvent(new FlushAggregateEvent()));
            }
            else // when a change-set aggregate marked as final (like external/remote) we skip normal aggregation operations
            {
                // Example: A and B allow aggregation and C does not; C yields one change set with
                // A's id holding the elements of A, B and C, and the pending aggregate is cleared.
                _aggregatecs = CombineAggregate(_aggregatecs, cset);
                var rcs = _aggregatecs;
                _aggregatecs = null;
                yield return rcs;
            }
        }

        private ChangeSet CombineAggregate(ChangeSet aggregate, ChangeSet cset)
        {
            if (aggregate == null) // first
            {
                // The aggregate takes its id, change time and author from the first change set.
                aggregate = ChangeSetFactory.CreateChangeSet()
                    .WithID(cset.ID) // the first change-set id determine the aggregate id
                    .WithChangeTime(cset.ChangeTime)
                    .WithAuthor(cset.Author);
            }

            // combine changes
            foreach (var chng in cset.Elements)
            {
                aggregate.AddElement(chng);
            }

            return aggregate;
        }

        /// <summary>
        /// Push a change-set from within 3rd-party install operation. According to null-internals rule we here accept
        /// only a change-set if it does not come from the cc store namespace (will result in an infinite converge loop).
        /// </summary>
        /// <param name="cset"></param>
        public override void Push(ChangeSet cset)
        {
            // Only drops change sets from its own store; PushFilter is not applied on this path.
            if (cset.Source != Store)
            {
                QueueEvent(new PushEvent(cset));
            }
        }
    }
}
