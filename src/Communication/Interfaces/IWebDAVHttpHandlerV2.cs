/*
 * Extends the first handler version with an application source delegate and a presentation style
 * key.
 */
using System;

namespace Communication.Interfaces
{
    [Common.ObjectFactoryAttribute]
    public interface IWebDAVHttpHandlerV2 : IWebDAVHttpHandlerV1
    {
        Func<Object> ApplicationSource { get; set; }
        String PresentationStyleKey { get; set; }
    }
}
