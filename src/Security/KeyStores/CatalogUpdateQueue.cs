/*
 * Buffers key objects by key ID and writes them to a catalog in one batch. Add keeps one entry per
 * ID, and the latest object wins. Apply sends an update or a delete for each object according to
 * its persist state, then commits once. After that it notifies every queued object and empties the
 * queue.
 */
using Common;
using Security.Diagnostics;
using Security.Interfaces;
using Security.Interfaces.Catalogs;
using Security.KeyStores.States;
using System.Collections.Generic;

namespace Security.KeyStores
{
    internal class CatalogUpdateQueue
    {
        /// <summary>
        /// Sorted through ByteArrayComparer, so Apply visits the entries in that comparer's key
        /// order.
        /// </summary>
        readonly SortedList<byte[], KeyObject> _objects;

        public CatalogUpdateQueue()
        {
            _objects = new SortedList<byte[], KeyObject>(new ByteArrayComparer());
        }

        protected bool Verbose { get { return ClassTrace.IsTraceEnabled(typeof(KeyStoreUpdateQueueTraceFlag)); } }

        /// <summary>
        /// The call exists only in DEBUG builds, and even there it logs only while the
        /// KeyStoreUpdateQueueTraceFlag trace is enabled.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        protected void Trace(string message)
        {
            if (Verbose)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", GetType().Name, message).Submit();
        }

        public void Add(KeyObject seo)
        {
            // Assigning through the indexer replaces an earlier object with the same key ID
            // instead of throwing.
            _objects[seo.KeyID] = seo;
        }

        public void Apply(ICatalog catalog)
        {
            foreach (KeyObject v in _objects.Values)
            {
                // Objects in any other persist state cause no catalog call, but they still receive
                // CatalogCompleted below.
                if (v.PersistState is KeyInsertIntoCatalog)
                    catalog.Update((CatalogKeyRecord)v);
                else if (v.PersistState is KeyDeleteFromCatalog)
                    catalog.Delete(v.KeyID);
            }

            // If an update, a delete or this commit throws, no object is notified and the queue
            // keeps its entries.
            catalog.Commit();

            foreach (KeyObject v in _objects.Values)
                v.CatalogCompleted();

            _objects.Clear();
        }
    }
}
