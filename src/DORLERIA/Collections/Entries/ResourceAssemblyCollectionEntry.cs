/*
 * Exposes embedded resources of the entry's own assembly as a local collection. A lookup returns a
 * file change for a named resource, or null when the resource is absent. Acquire completes at once
 * with a null result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Common;
using DORLERIA.Changes;
using DORLERIA.Collections.Abstract;
using DORLERIA.Content;
using DORLERIA.Namespaces;
using DORLERIA.Converters;

namespace DORLERIA.Collections.Entries
{
    /// <summary>
    /// Serves built-in resources from the assembly that holds them (this one).
    /// </summary>
    internal class ResourceAssemblyCollectionEntry : CollectionEntry
    {
        public Assembly ResourceAssembly { get; }

        public override bool IsLocal => true;

        public ResourceAssemblyCollectionEntry(ICollectionPresenter parent, string uri)
            : base(parent, uri)
        {
            this.AddHandler<AcquireEvent>(ProcessAcquire);

            ResourceAssembly = typeof(ResourceAssemblyCollectionEntry).Assembly;
        }

        /// <summary>
        /// Only the first path element is used, and an empty path makes First throw
        /// InvalidOperationException. The name is translated by BuiltInResourceMapper before
        /// lookup, and a missing resource yields null rather than an error.
        /// </summary>
        public Change GetStats(IEnumerable<string> path)
        {
            var rname = path.First();

            ///----------------------------
            /// translate to native
            ///

            rname = BuiltInResourceMapper.TranslateResourceName(rname);

            ///----------------------------
            /// fetch content
            ///

            Change rc = null;

            var stream = ResourceAssembly.GetResourceStream(rname);

            if(stream != null)
            {
                // The stream is passed with owner set, handing its lifetime to the content object.
                rc = ChangeSetFactory.File(rname, new AdHocStreamContent(stream, owner: true));
            }

            ///----------------------------
            /// return result
            ///
            
            return rc;
        }

        /// <summary>
        /// Completes immediately with null, since resources need no mounting step.
        /// </summary>
        private void ProcessAcquire(AcquireEvent e)
        {
            e.Complete(null);
        }
    }
}
