/*
 * Creates an object typed only as Object, so callers must cast the result.
 */
using System;

namespace Communication.Interfaces.DAV
{
    public interface IDAVFileSystemBindingFactory
    {
        Object Create();
    }
}
