/*
 * Serves the "#" repository entry by returning the manager's volatile store when the requested
 * type can hold it; any other type throws NotSupportedException.
 */
using System;

using Common;
using DORLERIA.Repositories.Abstract;

namespace DORLERIA.Repositories;

internal class VolatileRepositoryEntry : RepositoryEntry
{
    public VolatileRepositoryEntry(RepositoryManager manager) : base(manager, "#")
    {
    }

    public override void GetRepositoryService<T>(out T result, IRepositoryAccessContext rac)
    {
        object service = this.Manager.VolatileStore;

        if (typeof(T).IsAssignableFrom(service.GetType()))
        {
            result = (T)service;
        }
        else throw new NotSupportedException($"E4375-01: DORLERIA repository volatile service [{typeof(T)}] was not supported.");
    }
}
