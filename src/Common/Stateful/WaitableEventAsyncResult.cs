/*
 * Adapts a WaitableEvent to IAsyncResult so it can back Begin/End-style calls: the wait handle is
 * the event's Signal, and AsyncState and CompletedSynchronously are plain settable properties.
 */
namespace Common.Stateful
{
  #region Namespaces

  using System;
  using System.Threading;

  #endregion

  public abstract class WaitableEventAsyncResult : WaitableEvent,IAsyncResult
  {
    #region IAsyncResult members

    public WaitHandle AsyncWaitHandle
    {
      get
      {
        return Signal;
      }
    }

    public object AsyncState
    {
      get;
      set;
    }

    public bool CompletedSynchronously
    {
      get;
      set;
    }

    #endregion
  }
}
