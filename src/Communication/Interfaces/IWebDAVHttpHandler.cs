/*
 * WebDAV handler with a settable namespace binding typed as Object.
 */
using System;

namespace Communication.Interfaces
{
    public interface IWebDAVHttpHandler
    {
        Object NamespaceBinding { get; set; }
    }
}
