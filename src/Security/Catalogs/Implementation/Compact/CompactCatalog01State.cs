using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Security.Interfaces.Catalogs;

namespace Security.Catalogs.Implementation.Compact
{
    /// <summary>
    /// Runs the catalog on an event state machine and maps the catalog calls onto its events;
    /// each call waits for its event to complete.
    /// </summary>
    abstract class CompactCatalog01State : CompactCatalog00
    {
        private class Machine : EventStateMachine<object, CatalogState>
        {
            private readonly CompactCatalog01State _parent;

            public Machine(CompactCatalog01State parent)
                : base(new CatalogEmpty())
            {
                _parent = parent;
            }

            protected override void OnAfterStateChange(CatalogState sold, CatalogState snew)
            {
                base.OnAfterStateChange(sold, snew);
                _parent.Trace(_parent.ShowVerbose, $"M3506-16: state [{sold}] ====> [{snew}]");
                _parent.OnStateChanged(sold, snew);
            }
        }

        private readonly Machine _machine;

        protected CompactCatalog01State()
        {
            _machine = new Machine(this);
        }

        protected CatalogState State => _machine.State;

        protected void SetState(CatalogState snew) => _machine.SetState(snew);

        protected void AddHandler<T>(Action<T> a) => _machine.AddHandler(a);

        protected T QueueEvent<T>(T e)
        {
            _machine.QueueEvent(e);
            return e;
        }

        protected virtual void OnStateChanged(CatalogState sold, CatalogState snew)
        {
        }

        /// <summary>
        /// An event that the state does not expect is logged; a waiter is released with an error.
        /// </summary>
        protected void ReportUnhandledEvent(object e)
        {
            Log.CreateWarning().WithHeader("W3506-13: catalog [{0}] event [{1}] was not handled in state [{2}].", DebugPrefix, e, State).Submit();
            (e as WaitableEvent)?.Complete(new InvalidOperationException("E3506-14: catalog event [" + e + "] was not handled in state [" + State + "]."));
        }

        /// <summary>
        /// Opens the catalog stream for reading (null when there is nothing to read yet) or for
        /// writing.
        /// </summary>
        protected abstract Stream OpenStream(bool write);

        protected abstract void CloseStream();

        /// <summary>
        /// Reads the records of the stream (null for none) into the record list.
        /// </summary>
        protected abstract void LoadProtected(Stream stream);

        protected abstract void SaveProtected(Stream stream);

        public override IEnumerable<CatalogKeyRecord> Read()
        {
            return QueueEvent(new ReadEvent()).WaitAndValidate().Results;
        }

        public override void Update(CatalogKeyRecord record)
        {
            QueueEvent(new UpdateEvent(record)).WaitAndValidate();
        }

        public override void Delete(byte[] keyid)
        {
            QueueEvent(new DeleteEvent(keyid)).WaitAndValidate();
        }

        public override void Commit()
        {
            QueueEvent(new CommitEvent()).WaitAndValidate();
        }
    }
}
