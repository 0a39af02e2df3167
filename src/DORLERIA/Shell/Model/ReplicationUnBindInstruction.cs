/*
 * Unbinds a collection's replication from each repository named on the command line, issuing all
 * unbind requests in parallel and refusing to run when no repository is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    using DORLERIA.Shell.Abstract;

    using DORLERIA.Repositories.Data;

    using Common;

    /// <summary>A replication unbind instruction model.</summary>
    [Shell.Attributes.CommandName("replication-unbind", "unbind")]
    public class ReplicationUnBindInstruction : ReplicationInstructionModelAsync
    {
        /// <summary>Parse replication unbind instruction.</summary>
        public static ReplicationUnBindInstruction Parse(IEnumerable<string> tokens)
            => Parse<ReplicationUnBindInstruction>(tokens);

        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            // The entry is resolved before the repository check, so a failing entry lookup
            // surfaces ahead of the missing-repository error.
            var entry = this.GetEntry(ic);

            if (!this.Repositories.Any())
            {
                throw new ArgumentException("E5175-21: repository required.");
            }
            else
            {
                // One parameter object with UnBind set is shared by every request, so unbinding
                // goes through the same call that binding uses.
                var bparam = new DORLERIA.Replication.Data.ReplicationBindParameters();

                bparam.UnBind = true;

                await Task.WhenAll(
                    this.Repositories
                        .Select(r => entry.Replication.BindToRepositoryAsync(r, bparam)));
            }
        }
    }
}
