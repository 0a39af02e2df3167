using DORLERIA.Content;
using DORLERIA.Changes;
using DORLERIA.Collections.Internal;
using DORLERIA.Messages;
using DORLERIA.Publications;
using DORLERIA.Logging;
using DORLERIA.Notifications;
using DORLERIA.Repositories;
using DORLERIA.Streams.Database;
using DORLERIA.Push;
using System.Security.Policy;
using DORLERIA.Database.Data;
using DORLERIA.Database.Logic.Rdbms;
using DORLERIA.Database.Logic;
using DORLERIA.Database.Logic.Namespace;
using System.Linq.Expressions;
using DORLERIA.Namespaces;
using static System.Collections.Specialized.BitVector32;

namespace DORLERIA.Database {
  /// <summary>
  /// A namespace that is backed by a database connection.
  /// </summary>
  public interface INamespaceWithDatabase : INamespace {
    System.Data.IDbConnection GetConnection();
  }
}
