/*
 * Declares a sink that receives progress reports along with their sender.
 */
namespace DORLERIA.Interfaces {
  public interface IProgressReportingSink {
    void Report(object sender, ProgressReportEventArgs report);
  }
}
