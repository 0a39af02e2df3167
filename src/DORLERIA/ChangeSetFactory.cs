/*
 * Builds path-addressed Change objects for change sets. Most builders split the path into a leaf
 * name and a container, then create a Change for the leaf with a template or radical. PrependPath
 * then places that Change under the container path. File also attaches content and timestamps, and
 * Delete over segments nests the changes from the leaf outward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Repositories;

namespace DORLERIA
{
    public static class ChangeSetFactory
    {
        /// <summary>
        /// The new change set gets a random ID straight away.
        /// </summary>
        [return: NotNull]
        public static ChangeSet CreateChangeSet() => new ChangeSet( ).WithRandomID( );

        public static Change Change([DisallowNull] IEnumerable<string> pe, [DisallowNull] ChangeRadical r)
        {
            // Takes the segments as already split; the last one becomes the name and the rest the
            // container.
            PathInfo pi = new PathInfo(pe);
            return new Change(pi.Name, r).PrependPath(pi.Container);
        }

        public static Change Change([DisallowNull] IEnumerable<string> pe, [DisallowNull] Template kind)
        {
            PathInfo pi = new PathInfo(pe);
            return new Change(pi.Name, kind).PrependPath(pi.Container);
        }
        public static Change Change([DisallowNull] string name, [DisallowNull] ChangeRadical r)
            => new Change(name, r);

        [return: NotNull]
        public static Change Directory([DisallowNull] string rn, [DisallowNull] DateTime? changetime = default)
        {
            PathInfo pi = rn.SplitPathInfo();
            return new Change(pi.Name, Template.directory)
                           .WithChangeTime(changetime)
                           .PrependPath(pi.Container);
        }

        public static Change File(
            [DisallowNull] string rn,
            [AllowNull] object content = default,
            [DisallowNull] DateTime? changetime = default,
            DateTime? incarnation = default
            )
        {
            // Timestamps carried by the content replace the changetime and incarnation arguments,
            // even when the caller passed them.
            if (content is IProvideChangeTime ipct)
            {
                changetime = ipct.ChangeTime;
                incarnation = ipct.Incarnation;
            }

            PathInfo pi = rn.SplitPathInfo();

            return new Change(pi.Name, Template.file)
                .WithContent(content)
                .WithIncarnation(incarnation)
                .WithChangeTime(changetime)
                .PrependPath(pi.Container)
                ;
        }


        public static Change Delete(string rn)
        {
            PathInfo pi = rn.SplitPathInfo();
            return new Change(pi.Name, Template.delete).PrependPath(pi.Container);
        }

        public static Change Delete(IEnumerable<string> path)
        {
            Change result = null;

            // Builds the tree from the leaf up. For ["a","b","c"], it creates delete "c", wraps it
            // in any "b", then wraps that in any "a". An empty path returns null.
            foreach (string rn in path.Reverse())
            {
                if (result == null)
                    result = new Change(rn, Template.delete);
                else
                    result = Any(rn).WithElement(result);
            }

            return result;
        }

        public static Change Attribute(string rn, object content = default)
        {
            PathInfo pi = rn.SplitPathInfo();
            return new Change(pi.Name, Template.attribute)
                .WithContent(content)
                .PrependPath(pi.Container)
                ;
        }

        /// <summary>
        /// Uses the attribute's PathName as the path.
        /// </summary>
        public static Change Attribute(AttributeName aname, object content = null) => Attribute(aname.PathName, content);

        public static Change Any(string rn, Template kind = default)
        {
            PathInfo pi = rn.SplitPathInfo();
            // An invalid kind becomes any.
            kind = (kind == Template.invalid) ? Template.any : kind;
            return new Change(pi.Name, kind).PrependPath(pi.Container);
        }

        /// <summary>
        /// Accepts a PathInfo that has already been split, so no string parsing is done.
        /// </summary>
        [return: NotNull]
        internal static Change Change(PathInfo path, ChangeRadical r) => new Change(path.Name, r).PrependPath(path.Container);
    }
}
