/*
 * Abstract namespace layer that exposes synchronizer collections and refuses interchange by
 * default. Calls through INamespaceWithSynchronizers reach the protected abstract lookup that each
 * subclass supplies. Both interchange factory methods throw NotSupportedException unless a
 * subclass overrides them. ConnectStoreEvent is a namespace event that carries a required
 * change-set store, plus an optional path, interchange and attribute name.
 */
using DORLERIA.Changes;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Namespaces.Implementation
{
    public abstract class Namespace10 : Namespace0Z, DORLERIA.Interfaces.INamespaceWithSynchronizers
    {
        //
        // INameservice (local) part
        //

        public abstract bool IsReady { get; }

        DORLERIA.Interfaces.ISynchronizerCollection DORLERIA.Interfaces.INamespaceWithSynchronizers.GetSynchronizerCollection(
            IEnumerable<string> path, bool createif)
        {
            // The explicit interface member only forwards, so the subclass override decides what
            // happens when createif is set or clear.
            return GetSynchronizerCollection(path, createif);
        }

        public abstract IEnumerable<DORLERIA.Interfaces.ISynchronizerCollection> Synchronizers { get; }

        protected abstract DORLERIA.Interfaces.ISynchronizerCollection GetSynchronizerCollection(IEnumerable<string> path, bool createif);

        //
        // INamespaceWithInterchange Part
        //

        protected virtual IEnumerable<DORLERIA.Interfaces.IChangeSetStore> CreateStoresFromInterchange(
            DORLERIA.Interfaces.IInterchange interchange)
        {
            // Subclasses that support interchange must override this, or every call fails here.
            throw new NotSupportedException("Error E2029-01: namespace [" + this.ToString() + "] does not support interchange.");
        }

        protected virtual DORLERIA.Interfaces.IChangeSetStore CreateChangeSetStore(DORLERIA.Interfaces.IInterchange interchange)
        {
            throw new NotSupportedException("E3584-23: namespace [" + this.ToString() + "] does not support interchange.");
        }

        /// <summary>
        /// Empty hook; the base does nothing, so overriding it needs no base call.
        /// </summary>
        protected virtual void OnRootSynchronizerCollectionLoaded()
        {
        }
        #region Subclasses

        protected class ConnectStoreEvent : NamespaceEvent
        {
            public readonly DORLERIA.Interfaces.IInterchange Interchange;

            public readonly AttributeName Name;

            public readonly DORLERIA.Interfaces.IChangeSetStore Store;

            public readonly string[] Path;

            public ConnectStoreEvent(DORLERIA.Interfaces.IChangeSetStore store, IEnumerable<string> path = null, DORLERIA.Interfaces.IInterchange interchange = null, AttributeName name = null)
            {
                // A store is required; the exception carries no parameter name.
                Store = store ?? throw new ArgumentNullException();
                // A null path becomes an empty array, so Path is never null; the sequence is
                // copied, so later changes to the caller's sequence do not show.
                Path = (path is not null) ? path.ToArray() : new string[0];
                Interchange = interchange;
                Name = name;
            }

            public override string ToString()
            {
                return base.ToString() + "(" + Store + ")";
            }
        }
        #endregion
    }
}
