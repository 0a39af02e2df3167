/*
 * Session manager that also obtains a client identity from a site object.
 */
using System;

namespace Communication.Interfaces
{
    public interface ISessionManagerSecurity : ISessionManager, IServiceProvider
    {
        Security.ISecurityPrincipal GetClientIdentity(Object site);
    }
}
