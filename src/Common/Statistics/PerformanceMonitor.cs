/*
 * Accumulates timing reports per key in a lock-guarded dictionary and hands out copies.
 * ReportEvent creates a status on the first report for a key, then updates a count-weighted
 * average, a running total, the count and the throughput. GetStatus returns clones, so callers
 * never see later updates.
 */
namespace Common.Statistics
{
  #region Namespaces

  using System;
  using System.Collections.Generic;
  using System.Linq;

  #endregion

  public class PerformanceMonitor
  {
    #region Construction

    public PerformanceMonitor()
    {
      _statusmap = new Dictionary<String,PerformanceStatus>();
    }

    #endregion

    #region Static members

    public static PerformanceMonitor Instance
    {
      get
      {
        return _instance.Value;
      }
    }

    #endregion

    #region Implementation

    public void ReportEvent(PerformanceData pdata)
    {
      lock (_statusmap)
      {
        if (!_statusmap.TryGetValue(pdata.EventKey,out var status))
        {
          status = new PerformanceStatus();
          status.EventKey = pdata.EventKey;

          _statusmap.Add(pdata.EventKey,status);
        }

        // Count-weighted mean: an average of 2.0 over 3 events plus a report of 6.0 s with Count 1
        // gives (2*3+6*1)/4 = 3.0. It is skipped when Count is 0, which avoids dividing by zero
        // for a new key.
        if (0 < pdata.Count)
          status.AverageDuration = (status.AverageDuration * status.Count + pdata.Duration * pdata.Count) / (status.Count + pdata.Count);

        // The total adds one duration per report whatever its Count, so throughput is events per
        // summed reported second; e.g. a total of 4 s with count 8 gives 2.
        status.TotalDuration += pdata.Duration;
        status.Count += pdata.Count;

        if (0.0 < status.TotalDuration)
          status.Throughput = status.Count / status.TotalDuration;
      }
    }

    public IEnumerable<PerformanceStatus> GetStatus()
    {
      lock (_statusmap)
      {
        // ToList builds the clones inside the lock; a lazy Select would run after the lock is
        // released.
        return _statusmap.Values.Select(e => e.Clone()).ToList();
      }
    }

    public PerformanceStatus GetStatus(String perfkey)
    {
      PerformanceStatus status = null;

      lock (_statusmap)
      {
        // Returns null for an unknown key.
        if (_statusmap.TryGetValue(perfkey,out var current))
          status = current.Clone();
      }

      return status;
    }

    #endregion

    #region Private

    private readonly Dictionary<String,PerformanceStatus> _statusmap;
    private static readonly Lazy<PerformanceMonitor> _instance = new(() => { return new PerformanceMonitor(); });

    #endregion
  }
}
