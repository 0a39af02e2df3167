/*
 * Lets a WaitableEvent be awaited as a Task. Completing the event also completes a
 * TaskCompletionSource with the Result property or the error. Two generic variants add a typed
 * Parameters property: one is abstract, the other is set in the constructor.
 */
namespace Common.Stateful
{
  #region Namespaces

  using System;
  using System.Threading.Tasks;

  #endregion

  public abstract class WaitableEventTask<R>
  : WaitableEvent
  {
    #region WaitableEventTask.Construction

    public WaitableEventTask()
    {
      // continuations run off the machine's processing thread, so an awaiting caller may queue events again
      CompletionSource = new TaskCompletionSource<R>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    #endregion

    #region WaitableEventTask.Properties&Fields

    protected TaskCompletionSource<R> CompletionSource
    {
      get;
    }

    public R Result
    {
      get;
      set;
    }

    public Task<R> Task
    {
      get
      {
        return CompletionSource.Task;
      }
    }

    #endregion

    #region WaitableEventTask.Implementation

    /// <summary>
    /// Blocks on the task; if the event completed with an error, Task.Wait throws an
    /// AggregateException that wraps it.
    /// </summary>
    public override WaitableEvent Wait()
    {
      Task.Wait();

      return this;
    }

    /// <summary>
    /// Result must be assigned before Complete, because its value at that moment becomes the task
    /// result. The Try calls make a second Complete leave the task unchanged.
    /// </summary>
    public override void Complete(Exception error = null)
    {
      base.Complete(error);

      if (error == null)
        CompletionSource.TrySetResult(Result);
      else
        CompletionSource.TrySetException(error);
    }

    #endregion
  }

  public abstract class WaitableEventTask<P,R> : WaitableEventTask<R>
  {
    #region Properties

    public abstract P Parameters
    { 
      get;
    }

    #endregion
  }

  public abstract class WaitableEventTask2<P,R> : WaitableEventTask<R>
  {
    #region Construction

    public WaitableEventTask2(P parameters)
    {
      Parameters = parameters;
    }

    #endregion

    #region Properties

    public P Parameters
    {
      get;
    }

    #endregion
  }

}
