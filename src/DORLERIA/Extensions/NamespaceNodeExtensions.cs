using System.IO;
using System.Linq;
using System.Collections.Generic;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Exceptions;
using DORLERIA.Namespaces;
using DORLERIA.Interfaces;
using Common;

namespace DORLERIA.Extensions
{
    /// <summary>
    /// Extension helpers that walk a namespace tree by reading through the node's N repository
    /// handle, one level at a time.
    /// </summary>
    public static class NamespaceNodeExtensions
    {
        /// <summary>
        /// retrieve the children list for a node, presented as another node.
        /// </summary>
        /// <param name="container">the parent container node</param>
        /// <param name="includedeleted">an optional boolean, which when present must be true, on whether or not to include children that have been deleted in this result.</param>
        /// <returns>the list of children.</returns>
        public static IEnumerable<INamespaceNode> GetChildren(this INamespaceNode container, bool includedeleted = false)
        {
            // A null node has no children, so the sequence is empty rather than an error.
            if(!container.IsNull)
            {
                // MaximumDepth 0 limits the read to direct children of the container's path.
                var queryoptions = new ReadOptions{ Path = container.Path, MaximumDepth = 0, IncludeDeleted = includedeleted };
                foreach(var change in container.N.Read(queryoptions).Elements)
                {
                    // Each child is wrapped with the container as its parent, so its path extends
                    // the container's path.
                    yield return new NamespaceNode(container, change);
                }
            }
            yield break;
        }

        public static Change GetStats(this INamespaceNode node)
        {
            return node.N.GetStats(node.Path);
        }

        /// <summary>
        /// The underlying snapshot call passes includeself on and never includes deleted entries.
        /// </summary>
        public static ChangeSet GetSnapshot(this INamespaceNode node, bool includeself = false)
        {
            return node.N.GetSnapshot(node.Path, includeself, false);
        }

        // not a position to ask for a path because we'd be reading nothing, also we wouldn't be able to determine whether the final element is an attribute or not.
        private static ReadOptions DirectoryQueryOptions(IEnumerable<string> path)
        {
            // IncludeSelf with depth 0 returns the named element itself, which tells a caller what
            // kind of node the final name is.
            return new ReadOptions { Path= path.ToArray(), MaximumDepth=0, IncludeSelf=true };
        }

        /// <summary>
        /// retrieve a node relative to another.
        /// </summary>
        /// <param name="container">starting point for finding the node.</param>
        /// <param name="path">path relative to the path of the container node.</param>
        /// <returns>the node so found.</returns>
        /// <exception cref="FileNotFoundException">in case some element of the path wasn't found.</exception>
        public static INamespaceNode GetDescendant(this INamespaceNode container, IEnumerable<string> path)
        {
            // The walk moves one name at a time, and each step's path is built from the node found
            // in the step before.
            var node = container;
            foreach(var name in path)
            {
                // note: can't use the path directly, because we need to read a directory node to see if the final item is an attribute or not.
                var queryoptions = DirectoryQueryOptions(node.Path.Concat(new[]{ name }));
                Change change = null;
                // A null result set is treated the same as an empty one: the name was not found.
                var set = node.N.Read(queryoptions);
                if(set != null)
                {
                    change = set.Elements.FirstOrDefault();
                }
                if(change == null)
                {
                    // The message quotes the whole relative path, not just the name that failed,
                    // so the caller cannot tell from it how far the walk got.
                    throw new FileNotFoundException("path " + path.ToSeparatorList("/").Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " not found.");
                }
                // Only the first element of the read is used, since the read targets exactly one
                // path.
                node = new NamespaceNode(node, change);
            }

            // An empty path returns the container itself.
            return node;
        }

        /// <summary>
        /// same as [GetDescendant], but allows for finding intermediat eresults.
        /// </summary>
        public static INamespaceNode TryGetDescendant(this INamespaceNode container, IEnumerable<string> path, out string[] remaining)
        {
            // Unlike GetDescendant, this returns in remaining the names that could not be
            // resolved, instead of throwing.
            return new NamespaceNodeDescendantSearch(container).TryGetDescendant(path, out remaining);
        }

        public static Stream OpenStream(this INamespaceNode node)
        {
            return node.N.OpenStream(node.Path);
        }

        public static string GetName(this INamespaceNode node)
        {
            // A root-level node has an empty path, so a fixed placeholder is returned in place of
            // a name.
            if(node.Path.Length == 0)
            {
                return "(unnamed-node)";
            }
            return node.Path.Last();
        }

        public static bool IsFile(this INamespaceNode node) { return node.R.Kind == Template.file; }
        /// <summary>
        /// A root counts as a directory, so code that walks folders treats the tree's top node as
        /// one.
        /// </summary>
        public static bool IsDirectory(this INamespaceNode node) { return node.R.Kind == Template.directory || node.R.Kind == Template.root; }
        public static bool IsAttribute(this INamespaceNode node) { return node.R.Kind == Template.attribute; }
    }
}
