/*
 * Merges changes recorded at tree paths into one aggregate change set authored by the given user
 * and stamped with the latest change time seen. WithChange stores a change and discards an already
 * built change set, so ChangeSet is rebuilt from the tree on its next access.
 * WithOriginalChangeSet only records source change set ids.
 */
using System.Linq;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System;

using Common;
using DORLERIA.Content;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Segments;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Messages;

namespace DORLERIA.FileSystems.Aggregation
{
    internal class ChangeSetAggregation
    {
        private Lazy<ChangeSet> _changeset;
        private HashSet<int> _csidlist;

        public ChangeSet ChangeSet => _changeset.Value;
        private Tree<Change> Tree { get; }
        private string UserName { get; }
        private DateTime ChangeTime { get; set; }

        /// <summary>
        /// Ids are kept in a set, so a duplicate counts once, and they are returned in ascending
        /// order.
        /// </summary>
        public IEnumerable<int> ChangeSetIDs => _csidlist.OrderBy(e => e);

        public ChangeSetAggregation(string username)
        {
            InvalidateChangeSet();

            Tree = new Tree<Change>();
            UserName = username;

            _csidlist = new HashSet<int>();
        }

        public ChangeSetAggregation WithChange(IEnumerable<string> path, Change c)
        {
            InvalidateChangeSet();
            Tree.Set(path, c);
            // A change without a time leaves ChangeTime unchanged, because the lifted comparison
            // with null is false.
            ChangeTime = ChangeTime < c.ChangeTime ? c.ChangeTime.Value : ChangeTime;
            return this;
        }

        public ChangeSetAggregation WithOriginalChangeSet(int changesetid)
        {
            _csidlist.Add(changesetid);
            return this;
        }

        private void InvalidateChangeSet()
        {
            // Replaces the lazy only when it is missing or already evaluated. An unevaluated one
            // reads the tree when it runs, so it already sees the new change.
            if (_changeset?.IsValueCreated ?? true)
                _changeset = new(ValidateChangeSet);
        }

        private ChangeSet ValidateChangeSet()
        {
            var result = ChangeSetFactory.CreateChangeSet().WithAuthor(UserName);
            Populate(result, new string[0]);
            result.ChangeTime = ChangeTime;
            result.IsAggregate = true;

            return result;
        }

        /// <summary>
        /// Walks the tree depth-first and adds clones, so the stored changes are not modified. A
        /// path node holding no change gets a placeholder of kind invalid named after that node.
        /// For example, a change stored only at a/b yields a placeholder a that contains a copy of
        /// b.
        /// </summary>
        private void Populate(IChangeContainer result, IEnumerable<string> path)
        {
            var children = Tree.Children(path);

            foreach (var child in children)
            {
                var change = child.Value;

                if (change != null)
                    change = change.Clone();
                else
                    change = ChangeSetFactory.Any(child.Path.Last(), Template.invalid);

                result.AddElement(change);
                Populate(change, path.Append(change.Name));
            }
        }
    }
}
