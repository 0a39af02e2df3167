/*
 * Base for shell commands that work on a file system replication. Parse stores the command tokens
 * as repository URIs, and Execute turns them into repository locators before passing them to the
 * subclass. When no URIs were given, the repository URIs of the replication's current publications
 * are used instead. When the context has no replication, the command does nothing and prints
 * nothing.
 */
using Common;
using DORLERIA.FileSystems;
using DORLERIA.Shell.Abstract;

namespace DORLERIA.Shell.Abstract
{
    internal abstract class ReplicationModel : InstructionModel
    {
        /// <summary>
        /// Filled by Parse; an empty list means "use every current publication's repository".
        /// </summary>
        protected List<string> URIs { get; } = new List<string>();

        protected static T Parse<T>(T result, IEnumerable<string> tokens) where T : ReplicationModel
        {
            //
            // URI(s)
            //
            var i = 0;
            // Since i is never changed from zero, every token is added as a URI, in input order.
            foreach (var t in tokens) if (i == 0) result.URIs.Add(t);

            //
            // Return...
            //
            return result;
        }

        /// <summary>
        /// Each URI is resolved through the shared repository manager before the subclass runs, and
        /// the resolved list is printed first so the chosen repositories show up even if the
        /// operation later fails.
        /// </summary>
        public override void Execute(IInstructionContext ic)
        {
            //
            // Uses...
            //
            static IRepositoryLocator GetRepositoryLocator(string uri) => InstructionModelAsync.RM.GetRepositoryLocator(uri);

            //
            // Retrieve replication; if any...
            //
            if (ic.GetReplication() is IFileSystemReplication replication)
            {
                //
                // URI(s)...
                //
                var uris = URIs.Count == 0

                    //
                    // No URI(s) supplied: obtains URI(s) from actual replication...
                    //
                    ? replication.GetReplicationStatus().Publications.Select(p => p.RepositoryURI).Select(GetRepositoryLocator).ToList()

                    //
                    // URI(s) were supplied as "input".
                    //
                    : new List<IRepositoryLocator>(URIs.Select(GetRepositoryLocator));

                //
                // Operation URI(s)
                //
                ic.Print($"M4336-27: using replication repositories: {uris.ToSeparatorList()}");

                //
                // Execute...
                //
                Execute(ic, replication, uris);
            }
        }

        /// <summary>
        /// Receives locators that have already been resolved; implementations act on each one.
        /// </summary>
        protected abstract void Execute(IInstructionContext ic, IFileSystemReplication replication, IEnumerable<IRepositoryLocator> repos);
    }
}
