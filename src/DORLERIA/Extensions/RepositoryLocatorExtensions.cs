/*
 * Helpers over IRepositoryLocator: a locality test, a returning wrapper for the out-parameter
 * service lookup, and a host-and-port label.
 */
using DORLERIA.Exceptions;
using System;
using System.Net.Http;

namespace DORLERIA.Extensions
{
    public static class RepositoryLocatorExtensions
    {
        public static bool IsLocalRepository(this IRepositoryLocator repository)
        {
            // A Location of "." marks a local repository; a null locator gives false.
            return "." == repository?.Location;
        }

        public static T GetRepositoryService<T>(this IRepositoryLocator locator, global::Security.Context.ISecurityContext security) where T : class
        {
            locator.GetRepositoryService<T>(out var service, security);
            return service;
        }


        public static string GetDisplayName(this IRepositoryLocator locator)
        {
            if(Uri.TryCreate(locator.Location, UriKind.Absolute, out var uri))
            {
                return uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port.ToString());
            }
            throw new ArgumentException("E4629-07: repository location URI malformed.");
        }
    }
}
