using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Extensions;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;
using DRATAVEL.SQL;
using Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace DRATAVEL
{
    namespace Jobs
    {
        /// <summary>
        /// Event-driven job runner: Initial -&gt; Fetching -&gt; Working (one job at a time) -&gt;
        /// Fetching again until a fetch returns nothing, then Idle. All state changes happen in
        /// event handlers, so fetch and execute run on worker tasks and report back only by queuing
        /// events.
        /// </summary>
        public class CUBE4453JobManager : Common.Stateful.StatefulObject
        {
            private readonly Lazy<IDRATAVELDA> _database;   // database accessor

            /// <summary>
            /// Shared by all instances and extended at run time by GetJobRuntimeType, so every
            /// access takes a lock on the dictionary itself.
            /// </summary>
            private static readonly Dictionary<string,Type> _jobtypemap; // known job types

            /// <summary>
            /// Wait event queues use to signal that a synchronization or dispose event
            /// has been enqueued while the engine is processing. In this case, we must
            /// delay the signal until processing has been completed.
            /// </summary>
            private readonly WaitableEventQueue<SynchronizeEvent> _syncwaiters;
            private readonly WaitableEventQueue<DisposeEvent> _disposewaiters;

            /// <summary>
            /// Queue holding the jobs fetched from the database, but waiting to be executed.
            /// </summary>
            private readonly Queue<JobStatus> _jobqueue;

            /// <summary>
            /// initialized to true if the engine is being disposed while processing is taking place. We
            /// do not dispose the fields until then.
            /// </summary>
            private bool _wasdisposed;

            /// <summary>
            /// Read through Dispatcher each time it is called, so the accessor below follows
            /// whatever connection source the dispatcher gives at that moment.
            /// </summary>
            public Func<IDbConnection> GetConnection => Dispatcher.GetConnection;

            public IAuthorizationTicket Ticket { get; }

            protected IDRATAVELDA Database { get { return _database.Value; } }

            protected IWebDispatcher Dispatcher { get; }

            /// <summary>
            /// Due time of the most recently dequeued job; the next fetch asks only for jobs after
            /// this point, so a job is not fetched twice while the manager lives.
            /// </summary>
            protected DateTime LastFetched { get; private set; }

            protected TimerScheduler Scheduler { get; }

            static CUBE4453JobManager()
            {
                // map known job types
                _jobtypemap = new Dictionary<string, Type>();
                _jobtypemap.Add("PolicyCollect", typeof(Jobs.Policies.PolicyCollect));
                _jobtypemap.Add("ContentCleanup", typeof(Jobs.Content.ContentCleanup));
            }

            public CUBE4453JobManager(IWebDispatcher dispatcher)
            {
                Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
                Scheduler = new TimerScheduler();
                Ticket = new AuthorizationTicket() { UserName = "job-manager" };

                /**
                 * Create on-demand database object access to the DRATAVEL SQL server database. This will be independent
                 * of the database accessor in the dispatcher (on purpose).
                 */
                _database = new Lazy<IDRATAVELDA>(() =>
                {
                    // Runs under this manager's own ticket rather than the caller's identity.
                    return new DRATAVELDatabaseAccessor(GetConnection, Ticket, null);

                });

                _jobqueue = new Queue<JobStatus>();
                _syncwaiters = new WaitableEventQueue<SynchronizeEvent>();
                _disposewaiters = new WaitableEventQueue<DisposeEvent>();


                // Every event type queued by this class needs a handler here.
                AddHandler<StartEvent>(ProcessStart);
                AddHandler<ErrorEvent>(ProcessError);
                AddHandler<FetchCompleteEvent>(ProcessFetchComplete);
                AddHandler<ExecuteNextEvent>(ProcessExecuteNext);
                AddHandler<ExecuteCompleteEvent>(ProcessExecuteComplete);
                AddHandler<SynchronizeEvent>(ProcessSynchronize);
                AddHandler<DisposeEvent>(ProcessDispose);
            }

            protected bool Verbose { get { return ClassTrace.IsTraceEnabled(typeof(CUBE4453JobManagerVerboseTraceFlag)); } }

            protected override bool ShowEvents { get { return ClassTrace.IsTraceEnabled(typeof(CUBE4453JobManagerEventsTraceFlag)); } }

            /// <summary>
            /// Entering a state starts its work: Fetching launches a background fetch, Working
            /// pulls the next job, Idle releases waiting synchronizers and Final releases dispose
            /// waiters before tearing down the base.
            /// </summary>
            protected override void OnEnterState(Common.Stateful.StatefulObject.StateBase snew)
            {
                base.OnEnterState(snew);

                if (snew is Fetching)
                {
                    // Runs off the event thread so a slow database call does not block event
                    // handling; the result comes back as FetchCompleteEvent.
                    Task.Factory.StartNew(() => FetchWork());
                }
                else if (snew is Working)
                {
                    QueueEvent(new ExecuteNextEvent());
                }
                else if (snew is Idle)
                {
                    _syncwaiters.Complete(); // any synchronizers should be signaled
                }
                else if (snew is Final)
                {
                    _syncwaiters.Complete();
                    _disposewaiters.Complete();
                    // Final is the only place the base object is disposed, so pending dispose
                    // waiters are completed first.
                    base.Dispose(true);

                }
                return;
            }

            void ProcessStart(StartEvent e)
            {
                // Start has no effect once the manager has left Initial, so repeated calls are
                // harmless.
                if (State is Initial)
                {
                    SetState(new Fetching());
                }
                return;
            }

            void ProcessFetchComplete(FetchCompleteEvent e)
            {
                if (State is Fetching)
                {
                    /*
                     * If the engine was being disposed while the fetch was being done, we discard
                     * the result
                     */
                    if (_wasdisposed)
                    {
                        SetState(new Final());
                    }
                    else
                    {
                        // A null or empty job list both mean nothing is due and lead to Idle.
                        if (e.Result.Jobs != null && 0 < e.Result.Jobs.Count)
                        {
                            foreach (var job in e.Result.Jobs)
                            {
                                _jobqueue.Enqueue(job);
                            }
                            SetState(new Working());
                        }
                        else
                        {
                            SetState(new Idle());
                        }
                    }
                }
                else
                {
                    ReportUnhandledEvent(e);
                }
            }

            void ProcessExecuteNext(ExecuteNextEvent e)
            {
                if (State is Working)
                {
                    // Checked before each dequeue so a pending dispose stops the loop between jobs
                    // rather than in the middle of one.
                    if (_wasdisposed)
                    {
                        SetState(new Final());
                    }
                    else
                    {
                        if (0 < _jobqueue.Count)
                        {
                            var job = _jobqueue.Dequeue();
                            // Advancing before the job runs means a job that fails is still
                            // skipped by the next fetch.
                            LastFetched = job.DueTime;

                            Task.Factory.StartNew(() => ExecuteWork(job));
                        }
                        else
                        {
                            // An empty queue goes back to the database instead of to Idle, so a
                            // batch is followed by another fetch until none is due.
                            SetState(new Fetching());
                        }
                    }
                }
                else
                {
                    ReportUnhandledEvent(e);
                }
            }

            void ProcessExecuteComplete(ExecuteCompleteEvent e)
            {
                if (State is Working)
                {
                    if (_wasdisposed)
                    {
                        SetState(new Final());
                    }
                    else
                    {
                        QueueEvent(new ExecuteNextEvent());
                    }
                }
                else
                {
                    ReportUnhandledEvent(e);
                }
            }

            private void ProcessError(ErrorEvent e)
            {
                if (State is Fetching)
                {
                    if (_wasdisposed)
                    {
                        SetState(new Final());
                    }
                    else
                    {
                        SetState(new Idle());
                    }
                }
                else
                {
                    ReportUnhandledEvent(e);
                }
            }

            void ProcessSynchronize(SynchronizeEvent e)
            {
                bool queued = false;
                Exception error = null;

                try
                {
                    // A synchronize on an idle manager forces a new fetch cycle, and the caller is
                    // released only when that cycle reaches Idle again.
                    if (State is Idle)
                    {
                        // allow a synchronizing task on a idle dispatcher force processing to occur
                        SetState(new Fetching());
                    }
                    if (State is Fetching || State is Working)
                    {
                        // delay the synchronize event until processing is complete
                        _syncwaiters.Enqueue(e);
                        queued = true;    // just indicate pend/continue
                    }
                    else
                    {
                        // Reached from Initial or Final; the error is passed to the caller's task
                        // instead of escaping the handler.
                        throw new InvalidOperationException("E4454-03: cannot synchronize in state [" + State + "].");
                    }
                }
                catch (Exception ee)
                {
                    error = ee;
                }

                if (!queued)
                {
                    // if we cannot delay the synchronization, conclude immediately
                    e.Complete(error);
                }
            }


            void ProcessDispose(DisposeEvent e)
            {
                bool queued = false;

                // While a worker task is outstanding, the dispose is held and only flagged; the
                // next completion event moves the manager to Final.
                if (State is Working || State is Fetching)
                {
                    // we are in the middle of a event process loop. Delay the dispose until we complete
                    queued = _disposewaiters.Enqueue(e);
                    _wasdisposed = true;
                }

                if (!queued && !(State is Final))
                {
                    SetState(new Final());
                }

                // In Initial or Idle the dispose completes at once with no error.
                if (!queued)
                {
                    // if dispose isn't pending, we can immediately dispose any queued events
                    e.Complete(null);
                }
            }


            protected override void Dispose(bool disposing)
            {
                // Blocks on the dispose event, so it must not run on the event thread that would
                // have to handle that event.
                EnsureNotProcessing(); // check -- dispose must be called only after wait
                var task = QueueEvent(new DisposeEvent());
                task.Wait();

            }

            public void Start()
            {
                QueueEvent(new StartEvent());
            }

            /// <summary>
            /// The returned task completes when the manager next reaches Idle, or with an error
            /// when synchronize is not allowed in the current state.
            /// </summary>
            public Task Synchronize()
            {
                var task = QueueEvent(new SynchronizeEvent());
                return task.Task;
            }

            class Idle : StateBase { }
            class Fetching : StateBase { }
            class Working : StateBase { }

            class StartEvent : EventBase { }

            class ExecuteNextEvent : EventBase { }

            class FetchCompleteEvent : EventBase
            {
                public JobStatusCollection Result { get; }

                public FetchCompleteEvent(JobStatusCollection result)
                {
                    Result = result;
                }
            }

            class ExecuteCompleteEvent : EventBase
            {
                public Exception Error { get; }

                public JobResult Result { get; }

                public ExecuteCompleteEvent(Exception error, JobResult jr)
                {
                    Error = error;
                    Result = jr;
                }

            }

            /// <summary>
            /// Waitable so callers can await them while they are held in the waiter queues.
            /// </summary>
            class SynchronizeEvent : WaitableEventTaskBase<int> { }
            class DisposeEvent : WaitableEventTaskBase<int> { }

            class ErrorEvent : EventBase
            {
                public Exception Error { get; }

                public ErrorEvent(Exception error)
                {
                    Error = error;
                }
            }

            private void FetchWork()
            {
                try
                {
                    // Asks for jobs due after LastFetched; the second argument is passed as 1 on
                    // every fetch.
                    var res = Database.JobFetch(LastFetched, 1);
                    Trace(default, $"M4453-06: CUBE job FETCH after {LastFetched:O} found {res.Jobs?.Count ?? 0} job(s).", ObjectDebugFormatter.ToDebugString(res));
                    QueueEvent(new FetchCompleteEvent(res));
                }
                catch (Exception e)
                {
                    Warning(true, "W4453-07: CUBE job FETCH failed: " + e.Message, e);
                    // ErrorEvent ends the fetch cycle, moving the manager to Idle (or Final when
                    // disposing) since no FetchCompleteEvent arrives.
                    QueueEvent(new ErrorEvent(e));
                }
                return;
            }

            /// <summary>
            /// async void: exceptions must not escape, so every path ends by queuing
            /// ExecuteCompleteEvent, which keeps the Working loop going.
            /// </summary>
            private async void ExecuteWork(JobStatus job)
            {
                JobResult result = null;
                Exception error = null;

                // perfomance events
                var tags = new string[] { "CUBE.Job." + job.JobType };
                // Disposed in the finally block, which ends the timing measurement for this job
                // type.
                var perfe = new Common.Statistics.PerformanceEvent(tags);

                try
                {
                    Trace(Verbose, $"M4715-06: CUBE job {job.JobID} [{job.JobType}] execute ...");

                    // create the job object per type
                    var jobop = CreateJobObject(job.JobType);

                    var jc = new JobContext();
                    jc.Database = Database;
                    jc.Dispatcher = Dispatcher; // reference the LSR dispatcher
                    jc.Status = job;                    

                    // A job failure is recorded in the result and still reported; only a failure
                    // to create, report or reach the database lands in the outer catch with a null
                    // result.
                    result = new JobResult() { JobID = job.JobID };
                    try
                    {
                        await (jobop.Execute(jc));
                    }
                    catch (Exception e)
                    {
                        e = e.PruneToSignificant();
                        Warning(true, "W4453-08: CUBE job EXECUTE error: " + e.Message, e);
                        result.ErrorMessage = e.ToSummaryString();
                    }
                    Database.JobReport(result);
                }
                catch (Exception e)
                {
                    error = e.PruneToSignificant();
                    Warning(true, "W4453-09: CUBE job task error: " + error.Message, error);

                    // NOTE: the following performance event will result in different tags from the one above -- they
                    // are sent only ONE event should be sent if all went well, but an exception may cause the exit at any
                    // point before we setup the second event. Send an event on either path...

                    perfe = new Common.Statistics.PerformanceEvent(new string[] { "CUBE.Job." + job.JobType + "." + error.GetType().Name });
                }
                finally
                {
                    perfe.Dispose();
                }

                QueueEvent(new ExecuteCompleteEvent(error, result));
            }

            private void ExecuteResult(Task<JobResult> task)
            {
                Exception error = task.Exception;

                if (error != null)
                {
                    error = error.PruneToSignificant();
                    Warning(true, "W4453-09: CUBE job task error: " + error.Message, error);
                    QueueEvent(new ExecuteCompleteEvent(error, null));
                }
                else
                {
                    QueueEvent(new ExecuteCompleteEvent(null, task.Result));
                }
            }

            /// <summary>
            /// Unknown names are resolved through PartialTypeResolver and cached, so each lookup
            /// resolves at most once per process.
            /// </summary>
            private Type GetJobRuntimeType(string jobtype)
            {
                Type t;
                lock(_jobtypemap)
                {
                    if (!_jobtypemap.TryGetValue(jobtype, out t))
                    {
                        if(PartialTypeResolver.TryResolve(jobtype, null, out t))
                        {
                            // found a matching type, cache it
                            Trace(Verbose, $"M4715-02: CUBE job type {jobtype.Quote()} -> {t.FullName.SQLIDQuote()}");
                            _jobtypemap.Add(jobtype, t);
                        }
                    }
                }

                //
                // Check for errors -- we have to spot errors because there isn't database integrity check
                // with the job manager...
                //
                if (null == t)
                {
                    // A job type stored in the database that matches no class fails only that job;
                    // the outer catch in ExecuteWork reports it and the loop continues.
                    throw new NotSupportedException($"E4453-06: CUBE job {jobtype.Quote()} was not supported.");
                }

                return t;   // job type found...
            }

            private ICUBE4453Job CreateJobObject(string jobtype)
            {
                Type t = GetJobRuntimeType(jobtype);
                // Each job type needs a public parameterless constructor and must implement
                // ICUBE4453Job, otherwise creation throws here.
                return (ICUBE4453Job)Activator.CreateInstance(t);
            }


        }

        public class JobContext
        {
            public IDRATAVELDA Database;
            public IWebDispatcher Dispatcher;
            public JobStatus Status;
        }
    }
}

namespace DRATAVEL
{
    namespace Diagnostics
    {
        /// <summary>
        /// Base flag; the verbose and event switches derive from it.
        /// </summary>
        public class CUBE4453JobManagerTraceFlag { }
        public class CUBE4453JobManagerVerboseTraceFlag : CUBE4453JobManagerTraceFlag { }
        public class CUBE4453JobManagerEventsTraceFlag : CUBE4453JobManagerTraceFlag { }
    }
}
