/*
 * Produces a copy of the handler, returned as an untyped object.
 */
using System;

namespace Communication.Interfaces
{
    public interface IWebHandlerClone
    {
        Object Clone();
    }
}
