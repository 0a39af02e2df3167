using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Security.Catalogs.Abstract;
using Security.Interfaces.Catalogs;

namespace Security.Catalogs.Implementation.Compact
{
    /// <summary>
    /// States and events of the compact catalog: the whole catalog is read from one stream at
    /// the first Read, kept in memory, and written back to one stream on Commit.
    /// </summary>
    abstract class CompactCatalog00 : Catalog
    {
        #region States

        public abstract class CatalogState
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Nothing read yet.
        /// </summary>
        public class CatalogEmpty : CatalogState
        {
        }

        /// <summary>
        /// The catalog stream is open; it is closed when the state is left.
        /// </summary>
        public abstract class CompactOpen : CatalogState
        {
            public readonly Stream Stream;

            protected CompactOpen(Stream stream)
            {
                Stream = stream;
            }
        }

        public class CompactFirstLoading : CompactOpen
        {
            public CompactFirstLoading(Stream stream) : base(stream)
            {
            }
        }

        public class CompactSave : CompactOpen
        {
            public CompactSave(Stream stream) : base(stream)
            {
            }
        }

        /// <summary>
        /// Records in memory equal those in the stream.
        /// </summary>
        public class CatalogIdle : CatalogState
        {
        }

        /// <summary>
        /// Records in memory were changed since the last load or save.
        /// </summary>
        public class CatalogModified : CatalogState
        {
        }

        public class CatalogFailed : CatalogState
        {
            public readonly Exception Error;

            public CatalogFailed(Exception error)
            {
                Error = error;
            }
        }

        #endregion

        #region Events

        public abstract class CatalogWaitableEvent : WaitableEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        public class ReadEvent : CatalogWaitableEvent
        {
            public List<CatalogKeyRecord> Results;
        }

        public class UpdateEvent : CatalogWaitableEvent
        {
            public readonly CatalogKeyRecord Argument;

            public UpdateEvent(CatalogKeyRecord argument)
            {
                Argument = argument;
            }
        }

        public class DeleteEvent : CatalogWaitableEvent
        {
            public readonly byte[] KeyID;
            public bool WasRemoved;

            public DeleteEvent(byte[] keyid)
            {
                KeyID = keyid;
            }
        }

        public class CommitEvent : CatalogWaitableEvent
        {
        }

        public abstract class CompletionEvent
        {
            public readonly Exception Error;

            protected CompletionEvent(Exception error)
            {
                Error = error;
            }

            public override string ToString()
            {
                return GetType().Name;
            }
        }

        public class LoadCompleteEvent : CompletionEvent
        {
            public LoadCompleteEvent(Exception error) : base(error)
            {
            }
        }

        public class SaveCompleteEvent : CompletionEvent
        {
            public SaveCompleteEvent(Exception error) : base(error)
            {
            }
        }

        #endregion
    }
}
