/*
 * Base for replication instructions that name one collection and any number of repositories. Parse
 * reads the tokens, and GetEntry opens the named collection and insists that it supports
 * replication.
 */
using DORLERIA.Collections;
using DORLERIA.Repositories;
using Common;
using Common.Collections;
using System;
using System.Collections.Generic;

namespace DORLERIA.Shell.Abstract;

public abstract class ReplicationInstructionModelAsync : InstructionModelAsync
{
    public Shell.Model.PathSpecModel Affected { get; set; }

    protected static T Parse<T>(IEnumerable<string> tokens)
        where T: ReplicationInstructionModelAsync, new()
    {
        // State 1 expects the collection or an option, and state 2 expects the repository after
        // -r. For coll -r a -r b this gives Affected coll and repositories a then b. A second bare
        // token throws E4522-08, any option other than -r throws E4522-07, and a trailing -r is
        // ignored.
        int state = 1;
        var instruction = new T();

        foreach (var token in tokens)
        {
            if (1 == state)
            {
                if (token.StartsWith("-"))
                {
                    if (token == "-r")
                        state = 2;
                    else
                        throw new ArgumentException("E4522-07: option " + token.Quote() + " was not accepted.");
                }
                else if (instruction.Affected == null)
                    instruction.Affected = new(token, false);
                else
                    throw new ArgumentException("E4522-08: collection was already specified.");
            }
            else if (2 == state)
            {
                instruction.Repositories.Add(RepositoryManager.Instance.GetRepositoryLocator(token));
                state = 1;
            }
        }

        return instruction;
    }

    protected ICollectionManagerEntry GetEntry(IInstructionContext ic)
    {
        // A local path spec is rejected just like a missing one.
        if (Affected == null || Affected.IsLocal)
            throw new ArgumentException("E4522-52: collection not specified.");

        ICollectionManagerEntry entry;

        // A null from OpenCollection means the collection was not found.
        if ((entry = ic.Collections.OpenCollection(Affected.Segments, false)) == null)
            throw new System.IO.FileNotFoundException("E4522-09: collection " + Affected.FileName.Quote() + " not found.");

        if (entry.Replication == null)
            throw new NotSupportedException("E5175-15: collection " + Affected.FileName.Quote() + " does not support replication.");

        return entry;
    }

    public OrderedSet<IRepositoryLocator> Repositories { get; } = new OrderedSet<IRepositoryLocator>();
}
