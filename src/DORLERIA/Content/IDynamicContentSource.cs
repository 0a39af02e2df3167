/*
 * Declares a source that opens a Stream for an IStreamContent.
 */
using System.IO;

namespace DORLERIA.Content {
  public interface IDynamicContentSource {
    Stream OpenContent(IStreamContent content);
  }
}
