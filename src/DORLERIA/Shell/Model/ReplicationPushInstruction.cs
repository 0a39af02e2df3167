using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    using DORLERIA.Shell.Abstract;

    using Common;

    /// <summary>A replication push instruction model.</summary>
    [DORLERIA.Shell.Attributes.CommandName("replication-push", "push")]
    internal class ReplicationPushInstruction : ReplicationInstructionModelAsync
    {
        /// <summary>Parse replication push instruction.</summary>
        public static ReplicationPushInstruction Parse(IEnumerable<string> tokens)
            => Parse<ReplicationPushInstruction>(tokens);

        /// <summary>
        /// Pushes the collection's replication, either to its default repository or to each
        /// named repository in parallel.
        /// </summary>
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            var entry = this.GetEntry(ic);

            var replication = entry.Replication;

            // With no repository named, a single push to the collection's default repository is
            // issued rather than one push per repository.
            if (!this.Repositories.Any())
            {
                await replication.PushAsync(replication.DefaultRepository);
            }
            else
            {
                // The pushes run concurrently, and any one failure faults the combined task after
                // all have finished.
                await Task.WhenAll(
                    this.Repositories
                        .Select(r => replication.PushAsync(r)));
            }
        }
    }
}
