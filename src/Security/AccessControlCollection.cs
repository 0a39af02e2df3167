/*
 * Keeps, per access method, a set of principal names and answers whether a name may use a method.
 * Methods are ordered by enum value: a name granted at a method also passes checks for every lower
 * method, and revoking at a method also removes the name from every higher one. String inputs are
 * split on spaces before being stored, and the extension class sends principals through that same
 * string path.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using System;
using System.Text;

namespace Security
{
    public class AccessControlCollection : IAccessControlCollection
    {
        /// <summary>
        /// Each method maps to a SortedSet filled by Grant, so names under one method stay unique
        /// and sorted; a method can remain present with an empty set after revokes.
        /// </summary>
        public Dictionary<AccessMethod, ICollection<string>> Permissions { get; set; }
        /// <summary>
        /// True when no method holds any name, which includes a dictionary whose sets were all
        /// emptied by Revoke.
        /// </summary>
        public bool IsEmpty => !Permissions.Any(p => p.Value.Any());

        public AccessControlCollection()
        {
            Permissions = new Dictionary<AccessMethod, ICollection<string>>();
        }
        public void Grant(AccessMethod method, string name)
        {
            Grant(method, Split(name));
        }
        public void Revoke(AccessMethod method, string name)
        {
            Revoke(method, Split(name));
        }
        /// <summary>
        /// Walks every method whose enum value is at least the requested one, so a grant at a
        /// higher method implies this one; the name is compared whole and is not split, so a name
        /// containing a space never matches.
        /// </summary>
        public bool CheckAccess(AccessMethod method, string name)
        {
            foreach (var m in Enum.GetValues(typeof(AccessMethod)).Cast<AccessMethod>().Where(m => m >= method))
            {
                if (Permissions.TryGetValue(m, out var names))
                {
                    if (names.Contains(name))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Creates the set for a method on first use; names already present are skipped.
        /// </summary>
        public void Grant(AccessMethod method, IEnumerable<string> names)
        {
            if (!Permissions.TryGetValue(method, out var list))
                Permissions[method] = list = new SortedSet<string>();
            foreach (var name in names)
            {
                if (!list.Contains(name))
                    list.Add(name);
            }
        }
        /// <summary>
        /// Removes the names from the given method and all higher ones, so that CheckAccess no
        /// longer finds them at the given level.
        /// </summary>
        public void Revoke(AccessMethod method, IEnumerable<string> names)
        {
            foreach (var m in Enum.GetValues(typeof(AccessMethod)).Cast<AccessMethod>().Where(m => m >= method))
            {
                if (Permissions.TryGetValue(m, out var list))
                {
                    foreach (var name in names)
                    {
                        list.Remove(name);
                    }
                }
            }
        }
        /// <summary>
        /// Drops empty entries, so "alice  bob " yields exactly two names; a null string throws
        /// when Split is called on it.
        /// </summary>
        private IEnumerable<string> Split(string names)
        {
            return names.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        /// <summary>
        /// Returns a new list rather than the stored set, and an empty array for a method with no
        /// entry.
        /// </summary>
        public IEnumerable<string>      GetNames(AccessMethod method)
        {
            if (Permissions.TryGetValue(method, out var names))
                return names.ToList();
            return new string[0];
        }
        public IEnumerable<string> GetNames()
        {
            return Permissions.Values.SelectMany(u => u).Distinct();
        }

        /// <summary>
        /// Merges into the current grants without clearing them first; methods that are empty in
        /// the source are skipped.
        /// </summary>
        public void CopyFrom(IAccessControlCollection acl)
        {
            foreach (var method in Enum.GetValues(typeof(AccessMethod)).Cast<AccessMethod>())
            {
                var names = acl.GetNames(method);
                if (names.Any())
                    Grant(method, names);
            }
        }
        /// <summary>
        /// Fails as soon as a method outside the list holds a name; called with no arguments it
        /// returns the same as IsEmpty.
        /// </summary>
        public bool IsMethodRestrictedTo(params AccessMethod[] methods)
        {
            foreach (var method in Enum.GetValues(typeof(AccessMethod)).OfType<AccessMethod>())
            {
                if (!methods.Contains(method))
                {
                    if (GetNames(method).Any())
                        return false;
                }
            }
            return true;
        }

        public string ToDebugString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kvp in Permissions)
            {
                if (sb.Length > 0)
                    sb.Append("; ");
                // Methods whose sets are empty are still printed, each entry separated by "; ".
                sb.AppendFormat("{0}: {1}", kvp.Key, kvp.Value.ToSeparatorList());
            }
            return sb.ToString();
        }
    }
    public static class AccessControlCollectionExtensions
    {
        /// <summary>
        /// Goes through the string overload, so a principal name containing spaces is stored as
        /// several separate names.
        /// </summary>
        public static void Grant(this IAccessControlCollection acl, AccessMethod method, ISecurityPrincipal principal)
        {
            acl.Grant(method, principal.Name);
        }
        public static void Grant(this IAccessControlCollection acl, AccessMethod method, IEnumerable<ISecurityPrincipal> principals)
        {
            foreach (var principal in principals)
                acl.Grant(method, principal.Name);
        }
    }
}
