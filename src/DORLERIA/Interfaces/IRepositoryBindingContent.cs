/*
 * Structured content that also carries a repository location.
 */
namespace DORLERIA.Interfaces {
  public interface IRepositoryBindingContent : IStructuredContent {
    string Location { get; }
  }
}
