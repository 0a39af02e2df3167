/*
 * Carries one measurement from PerformanceEvent to PerformanceMonitor.ReportEvent: the key, the
 * elapsed seconds and how many events it covers.
 */
namespace Common.Statistics
{
  #region Namespaces

  using System;

  #endregion

  public class PerformanceData
  {
    #region Data Members

    public string EventKey;
    public Double Duration;
    public Int64 Count;

    #endregion

    #region Construction

    public PerformanceData()
    {
    }

    #endregion
  }
}
