/*
 * WebDAV request condition that yields a sequence of lock token strings.
 */
using System;
using System.Collections.Generic;

namespace Communication.Interfaces.DAV
{
    public interface IDAVCondition
    {
        IEnumerable<String> GetLockTokens();
    }
}
