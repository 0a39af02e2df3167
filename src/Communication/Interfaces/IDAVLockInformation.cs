/*
 * Exposes an opaque handle object for a WebDAV lock.
 */
using System;

namespace Communication.Interfaces
{
    public interface IDAVLockInformation
    {
        Object Handle { get; }
    }
}
