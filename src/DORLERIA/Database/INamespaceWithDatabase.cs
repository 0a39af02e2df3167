/*
 * Declares a namespace that can also be read and written through INamespaceIO and that hands out a
 * System.Data connection to its backing database.
 */
using DORLERIA.Content;
using DORLERIA.Changes;
using DORLERIA.Messages;
using DORLERIA.Publications;
using DORLERIA.Notifications;
using DORLERIA.Repositories;
using System.Security.Policy;
using System.Linq.Expressions;
using DORLERIA.Namespaces;
using static System.Collections.Specialized.BitVector32;

namespace DORLERIA.Database {
  public interface INamespaceWithDatabase : INamespace, INamespaceIO {
    System.Data.IDbConnection GetConnection();
  }
}
