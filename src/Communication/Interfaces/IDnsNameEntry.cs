/*
 * A named DNS entry holding its associated items as untyped objects.
 */
using System;
using System.Collections.Generic;

namespace Communication.Interfaces
{
    public interface IDnsNameEntry
    {
        String Name { get; }
        IEnumerable<Object> Items { get; }
    }
}
