using DORLERIA.Changes;
using DORLERIA.Security;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using DORLERIA.Streams;

namespace DORLERIA.Manifest {
  // a managed cache for publication manifest of collections and PKI... both locally and for the active binding repository
  public interface IManifestSource {
    /// <summary>
    /// Reads manifests from a source that was registered with the cache for a path.
    /// </summary>
    Task<ChangeSet> ReadChangeSet(string[] path);
    Task<Stream> ReadContent(IEnumerable<string> path);
    IRepositoryBindingSource GetContentRepositories(IEnumerable<string> path);
  }
}
