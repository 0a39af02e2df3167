/*
 * Reports a modified stream to its parent file system when the stream is flushed or disposed,
 * using queued events and a small state machine. Flush, FlushAsync and Dispose each queue a
 * ReportEvent. ProcessReport starts Parent.ReportStream, moves into the Reporting state and parks
 * the event as a waiter. The report task's continuation queues a ReportCompletedEvent through
 * DeferredCompletionWorker. ProcessReportCompleted then stores the new locator, completes every
 * parked waiter, and either finishes a deferred disposal or returns to Reading. Reads are routed
 * through the repositories of the parent collection's replication publications, which are resolved
 * lazily.
 */
#region using
using DORLERIA.Changes;
using DORLERIA.Diagnostics;
using DORLERIA.Repositories;
using DORLERIA.Replication.Data;
using DORLERIA.Streams;
using DORLERIA.Streams.IO.Contexts;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
#endregion

namespace DORLERIA.FileSystems
{
  internal class DORLERIA4260Stream : DORLERIAStream
  {
    #region nested

    /// <summary>
    /// Marks that a report to the parent is in flight; while in this state, further report events
    /// only join the waiters.
    /// </summary>
    private class Reporting
      : StatefulStream.StateBase
    {
    }

    /// <summary>
    /// Waitable task returned by QueueEvent: Flush and Dispose wait on it, and FlushAsync hands out
    /// its Task; Disposing records which caller created it.
    /// </summary>
    private class ReportEvent : WaitableEventTask<int>
    {
      public int ID { get; }
      public bool Disposing { get; }

      public ReportEvent(bool disposing)
      {
        ID = ObjectNumberFactory.GetNextID();
        Disposing = disposing;
      }

      public override string ToString()
        => GetType().Name + "(" + ID.ToString() + ", " + Disposing.ToString() + ")";
    }

    /// <summary>
    /// Carries the outcome of Parent.ReportStream: each constructor sets either Error or Locator,
    /// leaving the other null.
    /// </summary>
    private class ReportCompletedEvent : StatefulStream.EventBase
    {
      public ReportCompletedEvent(Exception error)
      {
        Error = error;
      }

      public ReportCompletedEvent(IStreamLocator locator)
      {
        Locator = locator;
      }

      public Exception Error { get; }
      public IStreamLocator Locator { get; }
    }

    #endregion
    #region fields

    private readonly Lazy<List<IRepositoryLocator>> _repositories;
    /// <summary>
    /// Report events that arrive while a report runs are held here and completed together with that
    /// report's outcome.
    /// </summary>
    private readonly WaitableEventQueue<ReportEvent> _reportwaiters;

    /// <summary>
    /// Set by the first Dispose, so that ProcessReportCompleted runs base.Dispose after the pending
    /// report instead of returning to Reading.
    /// </summary>
    private bool _wasdisposed = false;

    #endregion
    #region construction

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public DORLERIA4260Stream(DORLERIA4260FileSystem parent,
      string[] path, IStreamLocator locator = null,
      bool forreadonly = false, IRepositoryBindingSource bs = null,
      Change stats = null)
      : base(locator, forreadonly, bs)
    {
      Parent = parent;
      PathSegments = path;
      OriginalStats = stats;

      // Lazy, so the replication status query, which opens a database connection through the
      // parent, runs only when a read context is first built.
      _repositories = new Lazy<List<IRepositoryLocator>>(ValidateRepositories);
      _reportwaiters = new WaitableEventQueue<ReportEvent>();

      AddHandler<ReportEvent>(ProcessReport);
      AddHandler<ReportCompletedEvent>(ProcessReportCompleted);
    }

    /// <summary>
    /// Validate repositories.
    /// </summary>
    private List<IRepositoryLocator> ValidateRepositories()
    {
      // A null Publications list yields an empty repository list; otherwise each publication's
      // RepositoryURI is resolved through Manager.
      var status = Parent.GetReplicationStatus().Publications;
      List<IRepositoryLocator> list;

      if (null != status)
      {
        list = status.Select(p => p.RepositoryURI).Select(r => Manager.GetRepositoryLocator(r)).ToList();
      }
      else
      {
        list = new List<IRepositoryLocator>();
      }

      return list;
    }

    #endregion
    #region properties

    protected override bool ShowIO
      => base.ShowIO || ClassTrace.IsTraceEnabled(typeof(DORLERIA4260Stream));

    protected override bool ShowModified
      => base.ShowModified || ClassTrace.IsTraceEnabled(typeof(DORLERIA4260Stream));

    /// <summary>
    /// Gets the original stats.
    /// </summary>
    public Change OriginalStats { get; }

    private List<IRepositoryLocator> Repositories
      => _repositories.Value;

    /// <summary>
    /// Gets the parent filesystem.
    /// </summary>
    public DORLERIA4260FileSystem Parent { get; }

    public string[] PathSegments { get; }

    #endregion
    #region functions

    /// <summary>
    /// A modified stream is not disposed here: base disposal is deferred until its report
    /// completes. The wait is skipped when IsProcessing is set, and repeated calls do nothing once
    /// WasDisposed is true.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!WasDisposed)
      {
        _wasdisposed = true;

        if (WasModified)
        {
          var re = QueueEvent(new ReportEvent(true));
          if (!IsProcessing)
          {
            re.Wait();
          }
        }
        else
        {
          base.Dispose(disposing);
        }
      }
    }

    /// <summary>
    /// Unmodified streams return at once; otherwise a non-disposing report is queued and, outside
    /// event processing, waited for.
    /// </summary>
    public override void Flush()
    {
      if (WasModified)
      {
        var re = QueueEvent(new ReportEvent(false));
        if (!IsProcessing)
        {
          re.Wait();
        }
      }
    }

    /// <summary>
    /// Returns the report event's task without waiting, or an already completed task when nothing
    /// was modified.
    /// </summary>
    public override Task FlushAsync(CancellationToken cancellationToken)
    {
      Task task;

      if (WasModified)
      {
        task = QueueEvent(new ReportEvent(false)).Task;
      }
      else
      {
        task = Task.FromResult(0);
      }

      return task;
    }

    protected override RepositoryReadContext CreateRepositoryContext()
    {
      return base.CreateRepositoryContext().WithRepositories(Repositories);
    }

    /// <summary>
    /// A report starts in Writing state, or in Reading or Initial state when modified; in Reporting
    /// the event only joins the waiters. In any other state, or after an exception, the event is
    /// completed at once, with the error if there is one.
    /// </summary>
    private void ProcessReport(ReportEvent e)
    {
      var queued = false;
      Exception error = null;

      try
      {
        if ((State is StatefulStream.Writing)
            || ((State is StatefulStream.Reading || State is StatefulStream.Initial)
                && WasModified))
        {
          // The continuation runs for both success and failure, so every started report leads to a
          // ReportCompletedEvent.
          Parent.ReportStream(this).ContinueWith(ReportComplete);

          queued = _reportwaiters.Enqueue(e);
          SetState(new Reporting());
        }
        else if (State is Reporting)
        {
          queued = _reportwaiters.Enqueue(e);
        }
      }
      catch (Exception ex)
      {
        error = ex;
      }

      if (!queued)
      {
        e.Complete(error);
      }
    }

    /// <summary>
    /// Converts the finished report task into an event; a faulted task carries its
    /// AggregateException as Error, and queuing runs through DeferredCompletionWorker instead of
    /// the continuation thread.
    /// </summary>
    private void ReportComplete(Task<IStreamLocator> task)
    {
      ReportCompletedEvent evt;
      var error = task.Exception;
      if (null != error)
      {
        evt = new ReportCompletedEvent(error);
      }
      else
      {
        evt = new ReportCompletedEvent(task.Result);
      }

      DeferredCompletionWorker.Instance.QueueWork(() => QueueEvent(evt));
    }

    /// <summary>
    /// In any state other than Reporting the event is passed to ReportUnhandledEvent. Waiters are
    /// detached before they are completed, so later report events start a fresh queue.
    /// </summary>
    private void ProcessReportCompleted(ReportCompletedEvent e)
    {
      if (State is Reporting)
      {
        if (null == e.Error)
        {
          ReportStreamLocator(e.Locator);
        }

        var waiters = _reportwaiters.Detach();
        DeferredCompletionWorker.Instance.QueueWork(() => waiters.Complete(e.Error));

        if (_wasdisposed)
        {
          base.Dispose(true);
        }
        else
        {
          SetState(new StatefulStream.Reading());
        }
      }
      else
      {
        ReportUnhandledEvent(e);
      }
    }

    #endregion
  }
}
