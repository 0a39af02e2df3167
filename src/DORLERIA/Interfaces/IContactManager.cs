/*
 * Declares contact lookup by user name and adding a contact from a manifest entry; store defaults
 * to true.
 */
using DORLERIA.Manifest;
using Security.Context;
using System.Threading.Tasks;

namespace DORLERIA.Interfaces {
  public interface IContactManager {
    Task<ISecurityContext> Add(IManifestEntry entry, bool store = true);
    IContactReference Lookup(string username);
  }

  public interface IContactReference {
    ISecurityContext Credential { get; }
    IManifestEntry ManifestEntry { get; }
  }
}
