/*
 * Runs queued actions one at a time on a single background thread, shared process-wide through a
 * lazily created singleton. QueueWork enqueues under a lock and sets a manual-reset signal. The
 * Run loop wakes on that signal, resets it and drains the queue until it is empty. An exception
 * from an action is logged and does not end the thread. Setting the stop event ends the loop.
 */
namespace Common.Stateful
{
  #region Namespaces

  using System;
  using System.Collections.Generic;
  using System.Threading;

  #endregion

  public class DeferredCompletionWorker
  {
    #region Construction

    private DeferredCompletionWorker()
    {
      _queue = new Queue<WorkItem>();

      _thread = new Thread(Run);
      _signal = new ManualResetEvent(false);
      _stop = new ManualResetEvent(false);

      // A background thread does not keep the process alive, so items still queued at exit may
      // never run.
      _thread.IsBackground = true;
      _thread.Start();
    }

    #endregion

    #region Properties

    public static DeferredCompletionWorker Instance
    {
      get
      {
        return _instance.Value;
      }
    }

    #endregion

    #region Implementation

    [System.Diagnostics.Conditional("VERBOSE")]
    protected void Trace(String message)
    {
      Log.CreateDebug().WithHeader("[{0,-30}] {1}",GetType().Name,message).Submit();
    }

    public void QueueWork(Action action)
    {
      lock (_queue)
      {
        _queue.Enqueue(new WorkItem(action));
        // The signal is set while the lock is held, so the worker's empty-queue check cannot run
        // between the enqueue and the set.
        _signal.Set();
      }
    }

    #endregion

    #region Private

    private readonly Thread _thread;
    private readonly ManualResetEvent _signal;
    private readonly ManualResetEvent _stop;
    private readonly Queue<WorkItem> _queue;

    private void Run()
    {
      var processing = true;

      try
      {
        var handles = new WaitHandle[]
        {
          _stop,
          _signal,
        };

        while (processing)
        {
          // Stop is listed first; when both handles are signalled, WaitAny returns the lowest
          // index, so stopping wins over pending work.
          switch (WaitHandle.WaitAny(handles))
          {
            // stop
            case 0:
              processing = false;
              break;

            // queue have work.
            case 1:
              // The reset happens before draining, so an item queued during the drain sets the
              // signal again; at worst the next wake finds an empty queue, and no item waits
              // without a signal.
              _signal.Reset();
              WorkOnQueue();
              break;
          }
        }
      }
      finally
      {
        Log.Debug("M4055-18: deferred completion worker terminates.");
      }
    }

    private void WorkOnQueue()
    {
      while (true)
      {
        WorkItem item = null;

        // The lock covers only the dequeue, so actions run without holding it and may call
        // QueueWork themselves.
        lock (_queue)
        {
          if (0 < _queue.Count)
            item = _queue.Dequeue();
          else
            break;
        }

        WorkOnItem(item);
      }
    }

    private void WorkOnItem(WorkItem workitem)
    {
      try
      {
        workitem.Action();
      }
      catch (Exception error)
      {
        Log.CreateWarning()
        .WithHeader("W4054-01: deferred completion workitem error:\n" + error.ToSummaryString())
        .WithExceptionData(error)
        .Submit();
      }
    }

    #endregion

    #region Static

    /// <summary>
    /// Lazy's default mode is thread-safe, so concurrent first calls to Instance still create only
    /// one worker and one thread.
    /// </summary>
    private static readonly Lazy<DeferredCompletionWorker> _instance = new(() => { return new DeferredCompletionWorker(); });

    private class WorkItem
    {
      #region WorkItem.Data members

      public readonly Action Action;

      #endregion

      #region WorkItem.Construction

      public WorkItem(Action action)
      {
        Action = action;
      }

      #endregion
    }

    #endregion
  }
}
