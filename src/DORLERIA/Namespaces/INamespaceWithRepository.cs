namespace DORLERIA.Namespaces {
  // Support Repository Selection (A relative namespace doesn't need to be associated with a particular repository, but the desired repository to service the underlying needs can be used and will not affect relative path access.  Ie. content could be different but stored on a different node
  public interface INamespaceWithRepository {
    /// <summary>
    /// Selecting a repository does not change relative path access.
    /// </summary>
    object Repository { get; }
  }
}
