namespace DORLERIA.Content {
  /// <summary>
  /// Content that is stored as a part of an aggregate container stream.
  /// </summary>
  public interface IAggregateStreamContent : IStreamContent {
  }
}
