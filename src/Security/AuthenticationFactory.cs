/*
 * Builds authentication contexts and password validators, handing each context the service
 * provider and the optional requestor given at construction. Client and server contexts created
 * without an explicit identity take the local principal from the service provider, and fail when
 * it cannot supply one.
 */
using Security.Authentication;
using Security.Exceptions;
using Security.Interfaces.Authentication;
using System;
using System.Net.Sockets;
using System.Reflection.PortableExecutable;
using System.Security.Authentication.ExtendedProtection;
using Security.Interfaces;
using Security.Methods.Passwords;
using Common;

namespace Security
{
    public class AuthenticationFactory
    {
        private readonly IServiceProvider _sp;
        private readonly object _requestor;
        public AuthenticationFactory(IServiceProvider sp, object requestor = null)
        {
            // Every context created by this instance needs the provider, so a null provider is
            // rejected at construction.
            _sp = sp ?? throw new ArgumentNullException();
            _requestor = requestor;
        }
        public IAuthenticationContext2 CreatePlainTextAuthentication()
        {
            return new PlainTextPasswordAuthentication(_sp, _requestor);
        }
        public IAuthenticationCredentialValidator CreatePlainTextPasswordValidator(string password)
        {
            return new PlainTextPasswordValidator(password);
        }
        public IAuthenticationContext2 CreateClient()
        {
            return new ClientAuthenticationContext(_sp, GetPrincipal(), _requestor);
        }
        public IAuthenticationContext2 CreateServer()
        {
            return new ServerAuthenticationContext(_sp, GetPrincipal(), _requestor);
        }
        public IAuthenticationContext2 CreateServer(ISecurityPrincipal serveridentity)
        {
            return new ServerAuthenticationContext(_sp, serveridentity, _requestor);
        }

        /// <summary>
        /// Static and creates no factory instance, so this server context receives a null service
        /// provider and gets only the protocol terminal.
        /// </summary>
        public static IAuthenticationContext2 CreateServer(ISecurityProtocolTerminal protocol)
        {
            return new ServerAuthenticationContext(null, protocol);
        }
        /// <summary>
        /// Throws SecurityServiceUnavailableException instead of returning null when the provider
        /// has no ISecurityPrincipal.
        /// </summary>
        private ISecurityPrincipal GetPrincipal()
        {
            if (!_sp.TryGetService(out ISecurityPrincipal principal))
                throw new SecurityServiceUnavailableException("E2033-01: service provider [" + _sp + "] does not support [ISecurityPrincipal].");
            return principal;
        }
    }
}
