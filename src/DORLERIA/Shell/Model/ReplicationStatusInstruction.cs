/*
 * Parses the replication-status command's options and path specs, then reports replication status
 * for the collections they name. Parse turns each dash token into a flag and every other token
 * into a PathSpecModel. ExecuteAsync opens a collection for each non-local path spec and keeps
 * those whose file system supports replication. It optionally retransmits and then synchronizes
 * all of them, and finally prints one status per replication. Retransmission finishes for every
 * replication before synchronization starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    using DORLERIA.Collections;
    using DORLERIA.Shell.Abstract;

    using Common;

    /// <summary>A replication status instruction model.</summary>
    [DORLERIA.Shell.Attributes.CommandName("replication-status", "replstat")]
    internal class ReplicationStatusInstruction : InstructionModelAsync
    {
        /// <summary>Gets the path list.</summary>
        public List<PathSpecModel> PathList { get; }

        /// <summary>Gets or sets whether replication, if push or pull, should synchronize.</summary>
        public bool Synchronize { get; set; }

        /// <summary>Gets or sets whether to inquire replication(s) usage.</summary>
        public bool InquireUsage { get; set; }

        /// <summary>Gets or sets retransmit.</summary>
        public bool Retransmit { get; set; }

        public ReplicationStatusInstruction()
        {
            this.PathList = new List<PathSpecModel>();
        }

        /// <summary>Parse replication status instruction.</summary>
        public static ReplicationStatusInstruction Parse(
            IEnumerable<string> tokens)
        {
            // The parser has only one state, so any token that is not an option becomes a path
            // spec, and flags may appear before, between or after paths.
            int state = 1;

            var instruction = new ReplicationStatusInstruction();

            foreach (var token in tokens)
            {
                switch (state)
                {
                    case 1:

                        if (token.StartsWith("-"))
                        {
                            switch (token)
                            {
                                case "-s":
                                case "--synchronize":

                                    instruction.Synchronize = true;

                                    break;

                                case "--retransmit":

                                    instruction.Retransmit = true;

                                    break;

                                case "-q":
                                case "--inquire":
                                    instruction.InquireUsage = true;

                                    break;
                                // An unknown dash token aborts the whole parse, so no partial
                                // instruction is returned.
                                default:
                                    throw new ArgumentException(
                                        "E4522-04: option "
                                        + token.Quote()
                                        + " was not accepted.");
                            }
                        }
                        else
                        { // path/repo[/auth[/user]::path]:
                            // Path specs keep command-line order, which fixes the order of
                            // collections and of the printed status.
                            instruction.PathList.Add(
                                new PathSpecModel(token));
                        }

                        break;
                }
            }

            return instruction;
        }

        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            // Local path specs yield no collection, and a collection that fails to open (null) is
            // dropped silently, so an empty list ends in an empty status print rather than an
            // error.
            var collections = this.PathList
                .SelectMany(p => GetCollections(ic, p))
                .ToArray();

            // ToArray runs the collection opening once, so every later phase works on the same
            // replication objects instead of re-enumerating and re-opening collections.
            var replications = collections
                .SelectMany(c => GetReplication(c))
                .ToArray();

            // Each phase awaits all replications together; if any fails, WhenAll throws after the
            // rest finish, and later phases and the status print are skipped.
            if (this.Retransmit)
            {
                await Task.WhenAll(
                    replications.Select(r => r.Retransmit()));
            }

            if (this.Synchronize)
            {
                await Task.WhenAll(
                    replications.Select(
                        r => r.SynchronizeAsync()));
            }

            if (this.InquireUsage)
            {
                this.Warning(true, "W4931-04: TODO: inquire replication(s) usage");
            }

            // Status is read from each replication only after retransmission and synchronization
            // have completed.
            ic.PrintReplicationStatus(
                replications.Select(
                    u => u.GetReplicationStatus()));
        }

        private IEnumerable<ICollectionManagerEntry> GetCollections(
            IInstructionContext ic,
            PathSpecModel pathspec)
        {
            // Only non-local specs are opened; a local spec contributes nothing.
            if (!pathspec.IsLocal)
            {
                var collection = ic.Collections.OpenCollection(
                    PathBuilder.Parse(pathspec.PathString));

                if (collection != null)
                {
                    yield return collection;
                }
            }
        }

        private IEnumerable<DORLERIA.FileSystems.IFileSystemReplication>
            GetReplication(
            DORLERIA.Collections.ICollectionManagerEntry entry)
        {
            // Collections whose file system does not implement replication are skipped rather than
            // treated as errors.
            if (entry.FS is DORLERIA.FileSystems.IFileSystemReplication r)
            {
                yield return r;
            }
        }
    }
}
