/*
 * A log receiver that can also be attached to an arbitrary source object.
 */
using System;

namespace Common.Logging
{
    public interface ILogForwarder : ILogFollower
    {
        void AttachSource(Object source);
    }
}
