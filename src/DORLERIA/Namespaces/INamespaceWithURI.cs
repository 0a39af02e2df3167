namespace DORLERIA.Namespaces {
  // Support for a in band resolution URI from a mounted namespace
  public interface INamespaceWithURI {
    /// <summary>
    /// The URI used to resolve a mounted namespace.
    /// </summary>
    string URI { get; }
  }
}
