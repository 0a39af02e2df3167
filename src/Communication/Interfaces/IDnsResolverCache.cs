/*
 * Exposes the cached DNS name entries as an enumerable sequence.
 */
using System.Collections.Generic;

namespace Communication.Interfaces
{
    public interface IDnsResolverCache
    {
        IEnumerable<IDnsNameEntry> Entries { get; }
    }
}
