/*
 * Declares a manifest cache keyed by path: sources are registered for a path, entries are fetched
 * asynchronously, and invalidation can recurse below the path.
 */
using DORLERIA.Security;
using DORLERIA.Namespaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;

namespace DORLERIA.Manifest {
  public interface IManifestCache : IServiceProvider {
    void RegisterSource(IManifestSource source, IEnumerable<string> path);
    Task<IManifestEntry> GetEntry(IEnumerable<string> path);
    void Invalidate(IEnumerable<string> path, bool recurse);
  }
}
