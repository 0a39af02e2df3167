/*
 * Shell command "replication-pull" (alias "pull") that calls Pull on each resolved repository in
 * turn.
 */
using DORLERIA.FileSystems;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

namespace DORLERIA.Shell.Model
{
    [CommandName(new[] { "replication-pull", "pull" })]
    internal class ReplicationPullModel : ReplicationModel
    {
        public static ReplicationPullModel Parse(IEnumerable<string> tokens) => Parse(new ReplicationPullModel(), tokens);

        protected override void Execute(IInstructionContext ic, IFileSystemReplication replication, IEnumerable<IRepositoryLocator> repos)
        {
            // Pulls run one after another in the order the base supplies; a pull that throws stops
            // the remaining ones.
            foreach (var repo in repos) replication.Pull(repo);
        }
    }
}
