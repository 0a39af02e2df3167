/*
 * Copies a write block's stream contents into repositories, using the event machine to track each
 * block until it completes. Transfer wraps a write in a BlockStartEvent, and ProcessBlockStart
 * resolves destinations for each transfer and queues a start event for each transfer still missing
 * from a destination. The start handler queues one dynamic or repository write event per missing
 * target, and these run as Tasks one at a time through _pending and _activetasks. The task bodies
 * must run outside event processing and report back by queueing completion or failure events.
 * TransferState counts outstanding work, and when the count reaches zero BlockCompleteEvent
 * completes the original BlockStartEvent with null or with an aggregated exception.
 */
using DORLERIA.Exceptions;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Namespaces.Implementation;

[IncludeType(typeof(ServiceProviderExtensions))]
public abstract class Namespace02RepositoryTransfer : Namespace01State
{
    /// <summary>
    /// Carries one transfer of a block into ProcessStreamTransferStart.
    /// </summary>
    protected class StreamTransferStartEvent : BlockEvent
    {
        public readonly StreamContentTransfer Transfer;
        public StreamTransferStartEvent(TransferState block, StreamContentTransfer transfer)
            : base(block)
        {
            Transfer = transfer;
        }
    }

    /// <summary>
    /// Signals that the work for E has finished, so its block can release one outstanding unit.
    /// </summary>
    private class TransferCompleteEvent : BlockEvent {
        public BlockEvent E
        {
            get;
        }
        public TransferCompleteEvent(ITransferState block, BlockEvent e)
            : base(block)
        {
          E = e;
        }
    }

    /// <summary>
    /// Takes its block from the failed event, so the error and release reach the same
    /// TransferState.
    /// </summary>
    private class TransferFailedEvent : BlockEvent
    {
        public readonly Exception Error;
        public readonly BlockEvent E;
        public TransferFailedEvent(BlockEvent e, Exception ex) : base(e.Block)
        {
            E = e;
            Error = ex;
        }
    }

    /// <summary>
    /// Base for a single write of one content to one destination; ContentBytes uses the source file
    /// size, or 0 when unknown, and feeds TransferState.Bytes.
    /// </summary>
    protected abstract class StreamTransferToRepositoryEvent : OutstandingBlockEvent
    {
        public IDirectedStreamContent Directed;
        public readonly StreamContentTransfer Transfer;
        public readonly object Repository;
        public override long ContentBytes => Transfer.SourceContent.FileSize.GetValueOrDefault();
        public StreamTransferToRepositoryEvent(ITransferState block, StreamContentTransfer transfer, object repository, IDirectedStreamContent directed)
            : base(block)
        {
            // Throws ArgumentNullException for a null transfer, repository or directed content.
            Transfer = transfer ?? throw new ArgumentNullException();
            Repository = repository ?? throw new ArgumentNullException();
            Directed = directed ?? throw new ArgumentNullException();
        }
    }

    /// <summary>
    /// Write whose data comes from DS.GetContent() instead of being read from a source repository.
    /// </summary>
    protected class DynamicStreamTransferEvent : StreamTransferToRepositoryEvent
    {
        public readonly IDynamicStreamContent DS;
        public DynamicStreamTransferEvent(ITransferState block, StreamContentTransfer transfer, object destination, IDynamicStreamContent ds, IDirectedStreamContent directed)
            : base(block, transfer, destination, directed)
        {
            DS = ds;
        }
        public override string ToString()
        {
            return $"{GetType().Name}({DS})";
        }
    }

    /// <summary>
    /// Write whose data is read from the Source content through ReadContent.
    /// </summary>
    protected class RepositoryStreamTransferEvent : StreamTransferToRepositoryEvent
    {
        public readonly IStreamContent Source;
        public RepositoryStreamTransferEvent(ITransferState block, StreamContentTransfer transfer, object destination, IStreamContent sc, IDirectedStreamContent directed)
            : base(block, transfer, destination, directed)
        {
            Source = sc;
        }
    }

    /// <summary>
    /// Carries a task's write result back onto the event-processing path, where the transfer result
    /// is set.
    /// </summary>
    private class StreamTransferCompleteEvent : NamespaceEvent
    {
        public readonly StreamTransferToRepositoryEvent E;
        public readonly IStreamContent Result;
        public StreamTransferCompleteEvent(StreamTransferToRepositoryEvent e, IStreamContent result)
        {
            E = e;
            Result = result;
        }
        public override string ToString()
        {
            return $"{GetType().Name}({Result})";
        }
    }

    /// <summary>
    /// Queued after every scheduled task finishes, so the scheduler can start the next pending one.
    /// </summary>
    private class TaskCompletedEvent : NamespaceEvent
    {
        public readonly Task T;
        public TaskCompletedEvent(Task t)
        {
            T = t;
        }
    }

    /// <summary>
    /// Tracks one block's progress; the Outstanding counter decides completion, while the
    /// _outstanding set only feeds Count and Bytes for status queries.
    /// </summary>
    protected class TransferState : ITransferState
    {
        private readonly Namespace02RepositoryTransfer _parent;
        private readonly HashSet<OutstandingBlockEvent> _outstanding;
        private readonly List<Exception> _errors;
        public int Outstanding;

        public BlockStartEvent E
        {
            get;
        }

        public bool HasErrors => _errors.Any();

        public IEnumerable<Exception> Errors => _errors;

        public int Count => _outstanding.Count;

        public long Bytes => _outstanding.Sum(a => a.ContentBytes);

        public TransferState(Namespace02RepositoryTransfer parent, BlockStartEvent e)
        {
            _parent = parent;
            _errors = new List<Exception>();
            _outstanding = new HashSet<OutstandingBlockEvent>();
            E = e;
        }

        public void AddOutstanding(OutstandingBlockEvent what)
        {
            _ = System.Threading.Interlocked.Increment(ref Outstanding);
            _ = _outstanding.Add(what);
        }

        /// <summary>
        /// Example: with Outstanding at 2, the first Release leaves 1 and the second reaches 0 and
        /// queues BlockCompleteEvent; a null argument changes only the counter.
        /// </summary>
        public void Release(OutstandingBlockEvent what)
        {
            if (System.Threading.Interlocked.Decrement(ref Outstanding) == 0)
            {
                _ = _parent.QueueEvent(new BlockCompleteEvent(this));
            }
            if (what != null)
            {
                _ = _outstanding.Remove(what);
            }
        }

        public void AddError(Exception error)
        {
            // Null errors are ignored, so HasErrors reflects only real exceptions.
            if (error != null)
            {
                _errors.Add(error);
            }
        }
    }

    /// <summary>
    /// Blocks between their start and completion events, used for the status inquiry.
    /// </summary>
    private readonly HashSet<ITransferState> _activeblocks;

    /// <summary>
    /// Tasks created but not started yet, waiting for a free slot in _activetasks.
    /// </summary>
    private readonly Queue<Task> _pending;
    private readonly HashSet<Task> _activetasks;

    public override object Repository
    {
        get; set;
    }

    /// <summary>
    /// When true, Transfer completes at once, and a transfer with no destinations only logs a
    /// warning instead of failing.
    /// </summary>
    public bool DisableRepository { get; set; }

    public bool UseHeadBeforePut { get; set; }

    protected Namespace02RepositoryTransfer()
    {
        _activeblocks = new HashSet<ITransferState>();
        _pending = new Queue<Task>();
        _activetasks = new HashSet<Task>();

        AddHandler<BlockStartEvent>(ProcessBlockStart);
        AddHandler<BlockCompleteEvent>(ProcessBlockComplete);
        AddHandler<StreamTransferStartEvent>(ProcessStreamTransferStart);
        AddHandler<TransferCompleteEvent>(ProcessTransferComplete);
        AddHandler<TransferFailedEvent>(ProcessTransferFailed);
        AddHandler<DynamicStreamTransferEvent>(ProcessDynamicStreamTransfer);
        AddHandler<RepositoryStreamTransferEvent>(ProcessWriteRepositoryContent);
        AddHandler<StreamTransferCompleteEvent>(ProcessStreamTransferComplete);
        AddHandler<TaskCompletedEvent>(ProcessTaskCompleted);

        AddHandler<InquiryTransferStatusEvent>(ProcessInquiryTransferStatus);
    }

    /// <summary>
    /// By default yields the single Repository if one is set; an override can return several
    /// destinations or none.
    /// </summary>
    protected virtual IEnumerable<object> QueryTransferDestinations(StreamContentTransfer transfer)
    {
        if (Repository != null)
        {
            yield return Repository;
        }
    }

    protected IStreamRepository GetSourceRepository(IStreamContent sc)
    {
        IStreamRepository repository;
        // The content's own selected repository takes precedence over the namespace's Repository.
        var resource = sc.SelectedRepository ?? Repository;
        if (resource is IStreamRepository r)
        {
            repository = r;
        }
        else if (resource is IServiceProvider sp)
        {
            (sp).GetService(out repository);
        }
        else
        {
            // Thrown when the resource is neither a repository nor a service provider, including
            // when both candidates are null.
            throw new RepositoryMissingException($"Error E2030-02: unable to determine repository for [{sc}].");
        }
        return repository;
    }

    private void ProcessBlockStart(BlockStartEvent e)
    {
        var bs = new TransferState(this, e);
        _ = _activeblocks.Add(bs);

        // An empty block is only logged; the check after the loop then completes it at once.
        if (!e.Write.Transfers.Any())
        {
            Log.Restraint("R2922-02: empty block {0} transfers ...", e.Write.Transfers.Count());
        }

        foreach (var v in e.Write.Transfers)
        {
            var source = v.SourceContent;
            var destinations = QueryTransferDestinations(v);
            v.SetDestinations(destinations);

            if (!v.Destinations.Any())
            {
                Warning(ShowWarnings, $"W2860-17: namespace transfer [{v}] had no associated destinations.");
            }
            // A transfer is queued only if at least one destination lacks the content; one with no
            // destinations or already present everywhere is marked ineffective.
            if (v.Destinations.Any(u => !source.HasRepository(u)))
            {
                _ = QueueEvent(new StreamTransferStartEvent(bs, v));
                bs.Outstanding++;
            }
            else
            {
                v.SetIneffective();
            }
        }

        // Without this, a block with nothing to copy would never reach BlockCompleteEvent and its
        // caller would never be completed.
        if (bs.Outstanding == 0)
        {
            _ = QueueEvent(new BlockCompleteEvent(bs));
        }
    }

    private void ProcessStreamTransferStart(StreamTransferStartEvent e)
    {
        var transfer = e.Transfer;
        var source = transfer.SourceContent;
        var block = e.Block;
        try
        {
            var sc = transfer.GetEffectiveStreamContent(source);
            var targets = transfer.Destinations;
            // With no targets, an exception is thrown unless the repository is disabled; in that
            // case the loop does nothing and the start event is still completed below.
            if (!targets.Any())
            {
                if (!DisableRepository)
                {
                    throw new RepositoryRequiredException($"E2320-04: namespace [{this}] missing repository; unable to store content.");
                }
                Log.Warning("W2320-05: namespace [{0}] not transferring [{1}].", this, sc);
            }

            foreach (var t in targets)
            {
                // Targets that already hold the content are skipped, so only missing copies get
                // write events.
                if (!source.HasRepository(t))
                {
                    if (ShowStreamTransfer)
                    {
                        Log.Debug("M2464-06: namespace [{0}] transfer {1}\n- content [{2}]\n- to: [{3}]",
                            this,
                            e.Transfer.Path.ToPath().Quote(QuoteFormat.SingleQuoteEscapeDuplicate),
                            sc,
                            t);
                    }
                    // Initial progress is reported only when the total size is known.
                    if (sc.FileSize is not null)
                    {
                        e.Transfer.TC?.ReportWork(new TransferWork()
                        {
                            Status = Interfaces.TransferStatus.initial,
                            TotalBytes = sc.FileSize.Value
                        });
                    }

                    if (sc is IDynamicStreamContent ds)
                    {
                        // The transfer's SourceContent is passed as the directed content for both
                        // kinds of write.
                        _ = QueueEvent(new DynamicStreamTransferEvent(block, transfer, t, ds, source));
                    }
                    else
                    {
                        _ = QueueEvent(new RepositoryStreamTransferEvent(block, transfer, t, sc, source));
                    }
                }
            }

            // Completes the start event itself; each queued write reports through its own
            // completion or failure event.
            _ = QueueEvent(new TransferCompleteEvent(block, e));
        }
        catch (Exception ex)
        {
            // Any failure here, including the missing-repository case, becomes a block error and
            // releases the start event's unit.
            _ = QueueEvent(new TransferFailedEvent(e, ex));
        }
    }

    private void ProcessTransferFailed(TransferFailedEvent e)
    {
        Warning($"W2320-05: [{this}] transfer error [{e.E}]:\n{e.Error.ToSummaryString()}");
        // The error is recorded before the release, so a release that reaches zero sees it in
        // HasErrors.
        var block = e.Block;
        block.AddError(e.Error);
        block.Release(e.E as OutstandingBlockEvent);
    }

    private void ProcessTransferComplete(TransferCompleteEvent e)
    {
        e.Block.Release(e.E as OutstandingBlockEvent);
    }

    private void ProcessBlockComplete(BlockCompleteEvent e)
    {
        var block = e.Block;
        if (!_activeblocks.Remove(e.Block))
        {
            Warning("W2443-02: @ProcessBlockComplete: block was not active.");
        }

        if (block.HasErrors)
        {
            // At most 13 errors are included in the exception that completes the block.
            var ex = new RepositoryTransferException($"E2030-01: namespace [{this}] repository content transfer failed.", block.Errors.Take(13));
            block.E.Complete(ex);
        }
        else
        {
            block.E.Complete(null);
        }
    }

    private void ProcessDynamicStreamTransfer(DynamicStreamTransferEvent e)
    {
        // Writes are scheduled as tasks, not run in the handler, so stream I/O happens outside
        // event processing.
        ScheduleBlockTask(e, delegate
        {
            WriteDynamicContent(e);
        });
    }

    private void ProcessWriteRepositoryContent(RepositoryStreamTransferEvent e)
    {
        ScheduleBlockTask(e, delegate
        {
            WriteRepositoryContent(e);
        });
    }

    private void ProcessStreamTransferComplete(StreamTransferCompleteEvent e)
    {
        // The result is stored on the transfer before the completion event releases its unit from
        // the block.
        e.E.Transfer.SetResult(e.Result);
        _ = QueueEvent(new TransferCompleteEvent(e.E.Block, e.E));
    }

    private void ProcessTaskCompleted(TaskCompletedEvent e)
    {
        // Frees the single running slot and then starts the next pending task, if any.
        _ = _activetasks.Remove(e.T);
        InitiateBlockTasks();
    }

    private void ProcessInquiryTransferStatus(InquiryTransferStatusEvent e)
    {
        e.ActiveBlocks = _activeblocks.Count;
        // Items and bytes count only the events held in each block's outstanding set.
        e.ActiveItems = _activeblocks.Sum(a => a.Count);
        e.ActiveBytes = _activeblocks.Sum(a => a.Bytes);
        e.Complete(null);
    }

    private void WriteDynamicContent(DynamicStreamTransferEvent e)
    {
        try
        {
            ValidateEventProcessing(false);
            IStreamContent result;
            // The content stream is disposed before the completion event is queued.
            using (var stream = e.DS.GetContent())
            {
                result = WriteContent(stream, e.DS, e.Repository, e.Transfer.TC, e.Directed);
            }
            QueueEvent(new StreamTransferCompleteEvent(e, result));
        }
        catch (Exception ex)
        {
            QueueEvent(new TransferFailedEvent(e, ex));
        }
    }

    private void WriteRepositoryContent(RepositoryStreamTransferEvent e)
    {
        Stream stream;
        var source = e.Source;
        IStreamContent result;
        var target = e.Repository;
        try
        {
            ValidateEventProcessing(false);

            // Reads the source through its repository with a null second argument, and the stream
            // is disposed once writing ends.
            stream = ReadContent(source, null);
            using (stream)
            {
                result = WriteContent(stream, source, target, e.Transfer.TC, e.Directed);
            }
            if (ShowIO)
            {
                Log.CreateDebug()
                    .WithHeader("[NIO.RR] stream {0} transfer completed:\n- source: [{1}]\n- target: [{2}]\n- result: {3}\n",
                        source.OriginalDigest.To7String(),
                        source.SelectedRepository,
                        result.SelectedRepository,
                        result)
                    .Submit();
            }
            QueueEvent(new StreamTransferCompleteEvent(e, result));
        }
        catch (Exception ex)
        {
            // Failures are logged with exception data and stack trace before being turned into a
            // block error.
            Common.ILogMessageTemplate lmt = Log.CreateError();
            lmt.WithHeader($"R3637-13: namespace [{this}] transfer [{source}] error:")
                .WithExceptionData(ex)
                .WithStackTrace()
                .Submit();
            QueueEvent(new TransferFailedEvent(e, ex));
        }
    }

    internal void Transfer(WriteContextRoot write, bool asynchronous, EventHandler completion)
    {
        // Three cases skip the event machine and call completion at once with null arguments: a
        // disabled repository, a write marked NoTransfer, or a write with no transfers.
        if (DisableRepository)
        {
            completion(this, null);
            return;
        }

        if (write.Options.NoTransfer)
        {
            completion(this, null);
            return;
        }

        if (!write.Transfers.Any())
        {
            completion(this, null);
            return;
        }

        var e = new BlockStartEvent(write);
        if (asynchronous)
        {
            // Asynchronous callers are completed through OnComplete when the block finishes;
            // synchronous ones wait on the queued event, and completion is called only after
            // WaitAndValidate returns.
            e.OnComplete += completion;
            _ = QueueEvent(e);
        }
        else
        {
            _ = QueueEvent(e).WaitAndValidate();
            completion(this, null);
        }
    }

    private void ScheduleBlockTask(BlockEvent e, Action action)
    {
        // The task is created unstarted so InitiateBlockTasks controls when it runs.
        var task = new Task(action);
        // The continuation runs once the task ends in any way and reports the outcome through
        // CheckTask.
        _ = task.ContinueWith(delegate (Task t)
        {
            CheckTask(e, t);
        });
        _pending.Enqueue(task);
        InitiateBlockTasks();
    }

    private void InitiateBlockTasks()
    {
        // The limit of fewer than one active task means only one write runs at a time; later ones
        // wait in _pending until a TaskCompletedEvent frees the slot.
        while (_activetasks.Count < 1 && _pending.Any())
        {
            var task = _pending.Dequeue();
            _ = _activetasks.Add(task);
            task.Start();
        }
    }

    private void CheckTask(BlockEvent e, Task t)
    {
        // Catches exceptions that escape the task body, wrapped in the task's AggregateException;
        // the write methods handle their own failures.
        if (t.Exception != null)
        {
            _ = QueueEvent(new TransferFailedEvent(e, t.Exception));
        }
        // Queued whether or not the task failed, so the queue of pending writes keeps moving.
        _ = QueueEvent(new TaskCompletedEvent(t));
    }
}
