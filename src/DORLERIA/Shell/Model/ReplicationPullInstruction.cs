using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    using DORLERIA.Shell.Abstract;

    using Common;

    /// <summary>A replication pull instruction model.</summary>
    [Shell.Attributes.CommandName("replication-pull", "pull")]
    internal class ReplicationPullInstruction : ReplicationInstructionModelAsync
    {
        /// <summary>Parse replication pull instruction.</summary>
        public static ReplicationPullInstruction Parse(IEnumerable<string> tokens)
            => Parse<ReplicationPullInstruction>(tokens);

        /// <summary>
        /// Pulls the collection's replication, either from its default repository or from
        /// each named repository in parallel.
        /// </summary>
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            var entry = this.GetEntry(ic);

            // With no repository named, a single pull from the collection's default repository is
            // issued rather than one pull per repository.
            if (!this.Repositories.Any())
            {
                await entry.Replication.PullAsync(entry.Replication.DefaultRepository);
            }
            else
            {
                // The pulls run concurrently, and the instruction completes only when every one
                // has finished; a failing pull faults the whole task.
                await Task.WhenAll(
                    this.Repositories
                        .Select(r => entry.Replication.PullAsync(r)));
            }
        }
    }
}
