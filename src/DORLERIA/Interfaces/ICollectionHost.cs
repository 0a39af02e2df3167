/*
 * Declares a collection host's URI, file name, and ready and writable flags.
 */
namespace DORLERIA.Interfaces {
  public interface ICollectionHost {
    string CollectionURI { get; }
    string FileName { get; }
    bool IsReady { get; }
    bool IsWritable { get; }
  }
}
