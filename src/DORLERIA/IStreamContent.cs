/*
 * Declares stream content with its original SHA256 digest, optional file size, source, and flags
 * for aggregated or dynamic content. GetContent returns a Stream, CalculateDigest computes a
 * digest, and Pin and UnPin each take a requestor object and return a bool.
 */
using DORLERIA.Content;
using Common;
using Common.Segmentation;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Streams;
using Microsoft.VisualBasic;
using System.IO;

namespace DORLERIA {
  public interface IStreamContent {
    // digest of original incoming content (SHA256)
    byte[] OriginalDigest { get; }
    long? FileSize { get; }
    string Source { get; }
    bool IsAggregated { get; }
    bool IsDynamic { get; }
    object SelectedRepository { get; }
    IDynamicContentSource ContentSource { get; }
    void SetSelectedRepository(object argument);
    byte[] CalculateDigest();
    bool Pin(object requestor);
    bool UnPin(object requestor);
    Stream GetContent();
  }
}
