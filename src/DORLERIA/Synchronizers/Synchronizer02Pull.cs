/*
 * Pull state machine layered on the top state. A PullInitiateEvent moves Inactive to Working, or
 * Working to Again; in Again further requests are absorbed. Each move into Working starts a task
 * that fetches from the store, installs new change sets and queues PullCompletedEvent, or
 * ErrorEvent on failure. Completion moves Working to Inactive or Again to Working, so a burst of
 * notifications during one pull causes at most one follow-up pull.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DORLERIA.Changes;
using DORLERIA.Namespaces;
using Common;

namespace DORLERIA.Synchronizers
{
    // === [ PULL STATE VARIABLE ] =============================================

    public abstract class Synchronizer02Pull : Synchronizer01State
    {
        /// <summary>
        /// Opaque cursor passed to Store.Fetch by ref; null means the first, initial fetch.
        /// </summary>
        private object _fetchpointer;

        private PullState _pullstate;

        public override long PullCounter => _pullcounter;
        /// <summary>
        /// Incremented on the pull task with Interlocked and read through PullCounter, for example
        /// in the loaded trace.
        /// </summary>
        long _pullcounter;

        /// <summary>
        /// Current pull state.
        /// </summary>
        protected sealed override PullState SPull => _pullstate;

        // === [ EVENT PROCESSING ] ============================================

        protected override void ProcessPullInitiate(PullInitiateEvent e)
        {
            switch (_pullstate)
            {
                case PullState.Inactive:
                    SetPullState(PullState.Working);
                    break;

                case PullState.Working:
                    SetPullState(PullState.Again);
                    break;
            }
        }

        protected override void OnPullCompleted()
        {
            base.OnPullCompleted();

            switch (SPull)
            {
                case PullState.Working:
                    SetPullState(PullState.Inactive);
                    break;

                case PullState.Again:
                    SetPullState(PullState.Working);
                    break;
            }
        }

        private void SetPullState(PullState snew)
        {
            if (_pullstate != snew)
            {
                if (ShowState)
                {
                    Log.Highlight("[{0,-30}] pulls [{1,-40}] ====> [{2}]", this, _pullstate, snew);
                }

                _pullstate = snew;

                if (_pullstate == PullState.Working)
                {
                    // A task starts only on entering Working, and Working is left only through
                    // completion, so pulls of one synchronizer do not overlap.
                    new Task(PullWork).Start();
                }
            }
        }

        private void PullWork()
        {
            try
            {
                PullSourceChanges();

                QueueEvent(new PullCompletedEvent());
            }
            catch (Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }

        // === [ PULL MACHINERY ] ==============================================

        private void PullSourceChanges()
        {
            var each = default(IEnumerator<ChangeSet>);
            var vcnt = 0;
            var fptr = default(object);

            // Runs on the pull task; installing writes to the namespace outside event processing.
            ValidateNotInEventProcessing();

            fptr = _fetchpointer;

            Trace("pull changes {0} ...", fptr ?? "initial");

            // Fetch may advance fptr; it is stored back only after every change set has been
            // handled.
            each = Store.Fetch(ref fptr).GetEnumerator();

            while (each.MoveNext())
            {
                if (ShouldChangeSetBeInstalled(each.Current))
                {
                    InstallChangeSet(each.Current);
                }

                // Counts every fetched change set, whether it was installed or skipped.
                Interlocked.Increment(ref _pullcounter);

                vcnt += 1;
            }

            // Reference comparison: if Fetch returned the same cursor object, nothing new arrived
            // and the pointer is kept.
            if (_fetchpointer != fptr)
            {
                _fetchpointer = fptr;

                Trace("pull changes {0} completed {1} change-sets.", fptr, vcnt);
            }
            else
            {
                Trace("pull changes did not receive any change-sets.");
            }
        }
    }
}
