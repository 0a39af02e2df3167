using DORLERIA.Content;

namespace DORLERIA.Interfaces {
  // This allows the caller to be informed of a long running operation, the number of units to process, and what is the current unit that it is working on

  public enum ProgressReportCode : int {
    /// <summary>
    /// end is 0, so a default-valued report reads as ended.
    /// </summary>
    end = 0,
    start = 1,
    working = 2,
  }

  public delegate void ProgressReportEventHandler(object sender, ProgressReportEventArgs args);

  public enum TransferStatus : int {
    /// <summary>
    /// initial is 0; error is a terminal state alongside completed.
    /// </summary>
    initial = 0,
    progress = 1,
    completed = 2,
    error = 3
  }
}
