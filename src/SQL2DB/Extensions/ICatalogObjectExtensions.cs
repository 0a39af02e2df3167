/*
 * Compares a catalog object's name with a given name, ignoring case under invariant culture rules.
 */
using SQL2DB.LogicalSchema;
using System;

namespace SQL2DB.Extensions
{
    internal static class ICatalogObjectExtensions
    {
        public static bool MatchName(this ICatalogObject cato, string name)
        {
            return cato.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
