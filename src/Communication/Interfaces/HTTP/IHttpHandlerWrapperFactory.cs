/*
 * Builds a handler wrapper from an untyped handler and context object.
 */
using System;

namespace Communication.Interfaces.HTTP
{
    [Common.ObjectFactoryAttribute]
    public interface IHttpHandlerWrapperFactory
    {
        IHttpHandlerWrapper Create(Object handler, Object context);
    }
}
