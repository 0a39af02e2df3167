/*
 * Times a span from construction to Dispose and reports it to the shared PerformanceMonitor once
 * for each event key. In a using block the span is the block. Keys added with AddEventKey before
 * disposal are reported too.
 */
namespace Common.Statistics
{
  #region Namespaces

  using System;
  using System.Collections.Generic;
  using Common.Collections;

  #endregion

  public class PerformanceEvent : IDisposable
  {
    #region Construction

    public PerformanceEvent(params String[] eventkeys)
    {
      StartTime = DateTime.UtcNow;
      Submit = PerformanceMonitor.Instance.ReportEvent;
      // Defaults to one; a higher value means the span covered several events, and ReportEvent
      // weights the average by it.
      NumberOfEvents = 1;

      _eventkeys = new OrderedSet<String>(eventkeys);
    }

    #endregion

    #region Properties

    public DateTime StartTime
    {
      get;
    }

    public IEnumerable<String> EventKeys
    {
      get
      {
        return _eventkeys;
      }
    }

    public Action<PerformanceData> Submit
    {
      get;
    }

    public Int32 NumberOfEvents
    {
      get;
      set;
    }

    #endregion

    #region Implementation

    public Boolean AddEventKey(String argument)
    {
      return _eventkeys.Add(argument);
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    #region Private

    private OrderedSet<String> _eventkeys;

    #endregion

    #region Virtual

    /// <summary>
    /// Each key gets its own PerformanceData with the same count, but the duration is measured on
    /// each iteration, so later keys get marginally longer times. Nothing prevents a second Dispose
    /// from reporting again.
    /// </summary>
    protected virtual void Dispose(Boolean disposing)
    {
      if (Submit != null)
      {
        foreach (var eventkey in EventKeys)
        {
          var data = new PerformanceData();

          data.Count = NumberOfEvents;
          data.Duration = (DateTime.UtcNow - StartTime).TotalSeconds;
          data.EventKey = eventkey;

          Submit(data);
        }
      }
    }

    #endregion
  }
}
