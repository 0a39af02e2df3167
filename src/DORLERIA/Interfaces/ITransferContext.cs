/*
 * Declares a context to which transfer work is reported.
 */
namespace DORLERIA.Interfaces {
  public interface ITransferContext {
    void ReportWork(TransferWork work);
  }
}
