/*
 * Prints the mount status of one collection, defaulting to "@" when no path is given. It also
 * prints each replication publication when the collection has replication and a status is
 * returned. The mount status objects are kept in Results for callers, and a path that does not
 * resolve throws FileNotFoundException.
 */
using DORLERIA.Collections;
using DORLERIA.Replication;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    [CommandName("collection-status", "colstat", "cs")]
    class CollectionStatusInstruction : InstructionModelAsync
    {
        readonly List<object> _results;

        public PathSpecModel Path { get; set; }
        public IEnumerable<object> Results => _results;

        /// <summary>
        /// Accepts at most one token, used as the path. Dash tokens are not treated as options.
        /// </summary>
        public static CollectionStatusInstruction Parse(IEnumerable<string> tokens)
        {
            var result = new CollectionStatusInstruction();

            foreach (var token in tokens)
            {
                if (result.Path == null) result.Path = new PathSpecModel(token);
                else throw new ArgumentException("E4948-05: path was already specified.");
            }

            return result;
        }


        public CollectionStatusInstruction() => _results = new List<object>();

        public override Task ExecuteAsync(IInstructionContext ic)
        {
            Path ??= new PathSpecModel("@");

            ICollectionManagerEntry entry = ic.Collections.OpenCollection(Path.Segments, true);

            if (entry != null)
            {
                var result = entry.Status;

                _results.Add(result);
                ic.Print($"D4948-07: collection {result.CollectionURI.Quote()} mount status:\n{result.ToDebugString()}");

                var replication = entry.Replication;

                if (replication != null)
                {
                    var rst = replication.GetReplicationStatus();

                    if (rst != null)
                    {
                        foreach (var pub in rst.Publications)
                            ic.Print($"D5054-04: collection {pub.CollectionURI.Quote()} replication to {pub.RepositoryURI.Quote()}:\n{pub.ToDebugString()}");
                    }
                }
            }
            else
            {
                throw new FileNotFoundException("E4948-06: collection not found.");
            }

            // The work is synchronous, so an already completed task is returned.
            return Task.FromResult(0);
        }
    }
}
