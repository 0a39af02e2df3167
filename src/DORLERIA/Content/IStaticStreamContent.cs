namespace DORLERIA.Content {
  /// <summary>
  /// Content that is already stored: its digest, size and source are fixed, and its bytes are read
  /// through its source.
  /// </summary>
  public interface IStaticStreamContent : IStreamContent {
  }
}
