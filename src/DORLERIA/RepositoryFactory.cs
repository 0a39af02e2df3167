/*
 * Finds the repository manager by type name on first access to Manager and reads its public static
 * Instance property through reflection. Each failed step throws NotSupportedException with its own
 * code. The Lazy wrapper runs the resolver once and caches the result; a factory exception is also
 * cached and rethrown on later accesses. Lookup hands location queries to that manager.
 */
using DORLERIA.Repositories;

using Common;

using System;
using System.Reflection;

namespace DORLERIA
{
    public static class RepositoryFactory
    {
        const string RepositoryManagerTypeName = "DORLERIA.Repositories.RepositoryManager";
        public static IRepositoryManager Manager => _repositorymanager.Value;
        private static readonly Lazy<IRepositoryManager> _repositorymanager = new Lazy<IRepositoryManager>(ValidateRepositoryManager);

        private static IRepositoryManager ValidateRepositoryManager()
        {
            // Failing to resolve the type gives code -09, a missing Instance property gives -10,
            // and a null Instance gives -11.
            if (PartialTypeResolver.TryResolve(RepositoryManagerTypeName, null, out Type t) == false)
                throw new NotSupportedException("E5251-09: DORLERIA repository manager unavailable.");

#pragma warning disable S3011  // Non-public properties, fields and methods should NOT be accessed via reflection
            PropertyInfo pi = t.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
#pragma warning restore S3011
            if (pi == null)
                throw new NotSupportedException("E5251-10: DORLERIA repository manager unavailable.");

            // Passes null as the target because the property is static.
            IRepositoryManager result = (IRepositoryManager)pi.GetValue(null);

            if (result == null)
                throw new NotSupportedException("E5251-11: DORLERIA repository manager unavailable.");

            return result;
        }

        public static IRepositoryLocator Lookup(string location) => Manager.GetRepositoryLocator(location);
    }
}
