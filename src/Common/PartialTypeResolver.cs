using Common.Implementation.TypeResolver;
using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Resolves a type from the last parts of its full name ("ConsoleLogFollower",
    /// "Logging.ConsoleLogFollower", ...) over the types of the scanned assemblies. One resolver
    /// serves the process; the first request that misses starts the scan.
    /// </summary>
    public static class PartialTypeResolver
    {
        private static readonly Lazy<TypeResolver0Z> _resolver = new Lazy<TypeResolver0Z>(() => new TypeResolver0Z());

        // toggle verbose mode
        public static bool Verbose = false;

        /// <summary>
        /// Scans the assemblies beside the program and those loaded, if not done yet.
        /// </summary>
        public static void Populate(bool wait)
        {
            _resolver.Value.Populate(wait);
        }

        /// <summary>
        /// With types given, only a type among them matches. More than one match throws.
        /// </summary>
        public static bool TryResolve(string suffix, IEnumerable<Type> types, out Type type)
        {
            return (_resolver.Value.TryResolve(suffix, types, out type));
        }

        /// <summary>
        /// Null when no type matches.
        /// </summary>
        public static Type Resolve(string suffix, IEnumerable<Type> types = null)
        {
            TryResolve(suffix, types, out Type type);
            return (type);
        }
    }
}
