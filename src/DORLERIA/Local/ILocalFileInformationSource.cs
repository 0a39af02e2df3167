/*
 * Declares a source that exposes local file information.
 */
namespace DORLERIA.Local {
  public interface ILocalFileInformationSource {
    LocalFileInformation LocalInfo { get; }
  }
}
