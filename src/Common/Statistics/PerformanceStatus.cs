/*
 * Snapshot of the accumulated figures for one key, created and copied only by PerformanceMonitor.
 */
namespace Common.Statistics
{
  public class PerformanceStatus
  {
    #region Data members

    public string EventKey;

    public double Throughput;
    public double TotalDuration;
    public double AverageDuration;

    public long Count;

    #endregion

    #region Implementation

    internal PerformanceStatus()
    { 
    }

    /// <summary>
    /// Every field is a value type or a string, so the memberwise copy shares no mutable state with
    /// the original.
    /// </summary>
    internal PerformanceStatus Clone()
    {
      PerformanceStatus status = (PerformanceStatus) MemberwiseClone();

      status.EventKey = EventKey;
      return status;
    }

    #endregion
  }
}
