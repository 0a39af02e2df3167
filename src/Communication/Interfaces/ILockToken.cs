/*
 * Lock token identified by a string key.
 */
using System;

namespace Communication.Interfaces
{
    public interface ILockToken
    {
        String Key { get; }
    }
}
