/*
 * Declares the base repository, which has only a location, and its locator, which adds a host
 * name, size limits for inline content and for fragments, the selected location, a typed service
 * lookup, and async status and property queries under a security context.
 */
using DORLERIA.Content;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using Security.Context;
using System.Threading.Tasks;

namespace DORLERIA {
  public interface IRepository {
    string Location { get; }
  }

  public interface IRepositoryLocator : IRepository {
    string HostName { get; }
    int MaximumInlineContentLength { get; }
    int MaximumFragmentLength { get; }
    string SelectedLocation { get; }
    void GetRepositoryService<T>(out T result, ISecurityContext security) where T : class;
    Task<RepositorySessionStatus> GetStatus(ISecurityContext security = null, params string[] actions);
    Task<T> GetProperty<T>(ISecurityContext security, string propname = null);
  }
}
