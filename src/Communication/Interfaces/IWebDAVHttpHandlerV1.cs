/*
 * WebDAV handler exposing a settable binding as an IServiceProvider.
 */
using System;

namespace Communication.Interfaces
{
    [Common.ObjectFactoryAttribute]
    public interface IWebDAVHttpHandlerV1
    {
        IServiceProvider Binding { get; set; }
    }
}
