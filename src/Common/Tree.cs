using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Values stored under paths of names. A null path is the root. A node that only leads to
    /// deeper nodes holds the default value. Not thread-safe: callers lock.
    /// </summary>
    public class Tree<T>
    {
        private class Node
        {
            public T Value;
            public readonly Dictionary<string, Node> Children = new Dictionary<string, Node>();
        }

        private readonly Node _root = new Node();

        /// <summary>
        /// The default value where no node is.
        /// </summary>
        public T Get(IEnumerable<string> path)
        {
            Node node = Find(path);
            return (node != null ? node.Value : default(T));
        }

        /// <summary>
        /// Creates the nodes along the path as needed.
        /// </summary>
        public void Set(IEnumerable<string> path, T value)
        {
            Node node = _root;
            foreach (var name in path ?? Enumerable.Empty<string>())
            {
                if (!node.Children.TryGetValue(name, out Node child))
                {
                    node.Children.Add(name, child = new Node());
                }
                node = child;
            }
            node.Value = value;
        }

        /// <summary>
        /// Clears the value at the path; nodes left with neither value nor children are dropped.
        /// Deeper nodes stay.
        /// </summary>
        public void Remove(IEnumerable<string> path)
        {
            var names = (path ?? Enumerable.Empty<string>()).ToList();
            var along = new List<Node> { _root };
            foreach (var name in names)
            {
                if (!along[along.Count - 1].Children.TryGetValue(name, out Node child))
                {
                    return;
                }
                along.Add(child);
            }
            along[along.Count - 1].Value = default(T);
            for (int k = names.Count; 0 < k; k--)
            {
                Node node = along[k];
                if (node.Children.Count != 0 || node.Value != null)
                {
                    break;
                }
                along[k - 1].Children.Remove(names[k - 1]);
            }
        }

        /// <summary>
        /// Clears the value at the path and drops every node below it.
        /// </summary>
        public void Clear(IEnumerable<string> path = null)
        {
            Node node = Find(path);
            if (node != null)
            {
                node.Value = default(T);
                node.Children.Clear();
            }
        }

        /// <summary>
        /// The direct children of the node at the path, with or without a value.
        /// </summary>
        public IEnumerable<TreeResult<T>> Children(IEnumerable<string> path)
        {
            var prefix = (path ?? Enumerable.Empty<string>()).ToList();
            Node node = Find(prefix);
            if (node == null)
            {
                return (Enumerable.Empty<TreeResult<T>>());
            }
            return (node.Children
                .Select(c => new TreeResult<T>(prefix.Append(c.Key), c.Value.Value))
                .ToList());
        }

        /// <summary>
        /// The node at the path and every node below it, with or without a value, parents before
        /// children; empty where no node is.
        /// </summary>
        public IEnumerable<TreeResult<T>> AllResults(IEnumerable<string> path)
        {
            var prefix = (path ?? Enumerable.Empty<string>()).ToList();
            var result = new List<TreeResult<T>>();
            Node node = Find(prefix);
            if (node != null)
            {
                Collect(node, prefix, result);
            }
            return (result);
        }

        public IEnumerable<TreeResult<T>> SelfAndDescendants(IEnumerable<string> path)
        {
            return (AllResults(path));
        }

        public IEnumerable<TreeResult<T>> AllNodes()
        {
            return (AllResults(null));
        }

        /// <summary>
        /// The values at and below the path, without the empty nodes.
        /// </summary>
        public IEnumerable<T> All(IEnumerable<string> path = null)
        {
            return (AllResults(path).Where(r => r.Value != null).Select(r => r.Value));
        }

        /// <summary>
        /// The root and each node down the path as far as nodes exist, with or without a value.
        /// </summary>
        public IEnumerable<TreeResult<T>> GetResultsAlong(IEnumerable<string> path)
        {
            var prefix = new List<string>();
            Node node = _root;
            var result = new List<TreeResult<T>> { new TreeResult<T>(prefix, node.Value) };
            foreach (var name in path ?? Enumerable.Empty<string>())
            {
                if (!node.Children.TryGetValue(name, out node))
                {
                    break;
                }
                prefix.Add(name);
                result.Add(new TreeResult<T>(prefix, node.Value));
            }
            return (result);
        }

        public IEnumerable<TreeResult<T>> AllAlong(IEnumerable<string> path)
        {
            return (GetResultsAlong(path));
        }

        /// <summary>
        /// The values down the path, root first, without the empty nodes.
        /// </summary>
        public IEnumerable<T> AllAlongPresent(IEnumerable<string> path)
        {
            return (GetResultsAlong(path).Where(r => r.Value != null).Select(r => r.Value));
        }

        /// <summary>
        /// Calls the action for each value down the path, root first, with the depth of its node:
        /// the given depth at the root, one more for each name below it.
        /// </summary>
        public void ForAllAlong(IEnumerable<string> path, Action<int, T> action, int depth = 0)
        {
            foreach (var r in GetResultsAlong(path).Where(r => r.Value != null))
            {
                action(depth + r.Path.Length, r.Value);
            }
        }

        private Node Find(IEnumerable<string> path)
        {
            Node node = _root;
            foreach (var name in path ?? Enumerable.Empty<string>())
            {
                if (!node.Children.TryGetValue(name, out node))
                {
                    return (null);
                }
            }
            return (node);
        }

        private static void Collect(Node node, List<string> path, List<TreeResult<T>> result)
        {
            result.Add(new TreeResult<T>(path, node.Value));
            foreach (var child in node.Children)
            {
                path.Add(child.Key);
                Collect(child.Value, path, result);
                path.RemoveAt(path.Count - 1);
            }
        }
    }
}
