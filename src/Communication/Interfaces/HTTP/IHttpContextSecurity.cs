/*
 * Exposes a security context for an HTTP context, typed only as Object.
 */
using System;

namespace Communication.Interfaces.HTTP
{
    public interface IHttpContextSecurity
    {
        Object SecurityContext { get; }
    }
}
