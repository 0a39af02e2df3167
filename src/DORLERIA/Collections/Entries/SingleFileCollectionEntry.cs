/*
 * Presents one local file as a collection: GetChangeSet wraps a fresh read stream of LocalPath in
 * a one-file change set named after the URI's last segment. Acquire completes at once with a null
 * result.
 */
using System;
using System.Linq;
using System.IO;

using Common;

using DORLERIA.FileSystems;
using DORLERIA.Collections.Abstract;
using DORLERIA.Content;
using DORLERIA.Changes;

namespace DORLERIA.Collections.Entries
{
    internal class SingleFileCollectionEntry : CollectionEntry
    {
        public override bool IsLocal => true;

        public string LocalPath { get; }

        /// <summary>
        /// LocalPath is stored unchecked; a missing file shows up only when GetChangeSet opens it.
        /// </summary>
        public SingleFileCollectionEntry(ICollectionPresenter parent, Uri uri, string localpath)
            : base(parent, uri.ToString())
        {
            LocalPath = localpath;

            this.AddHandler<AcquireEvent>(ProcessAcquire);
        }

        public ChangeSet GetChangeSet()
        {
            var rc = ChangeSetFactory.CreateChangeSet();
            // Uri.Segments are escaped, so for a URI ending in "my notes.txt" the name is
            // "my%20notes.txt".
            var fileName = URI.Segments.Last();
            // A new stream is opened on every call; File.OpenRead throws if the file is missing or
            // cannot be read.
            IStreamContent stream = new AdHocStreamContent(File.OpenRead(LocalPath), owner: true);

            var c = ChangeSetFactory.File(fileName, stream);

            rc.AddElement(c);

            return rc;
        }

        private void ProcessAcquire(AcquireEvent e)
        {
            e.Complete(null);
        }
    }
}
