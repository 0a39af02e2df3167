/*
 * Keeps one binding per change set store, keyed by a string, and through each binding at most one
 * synchronizer per path. A binding comes either from a store passed in directly, keyed by its
 * Location, or from a key and factory supplied by a subclass. Connecting runs as a queued
 * ConnectStoreEvent, which creates the synchronizer, records it under its path and starts its
 * collection. The _stores dictionary is guarded by locking on itself.
 */
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Serialization;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Namespaces.Implementation
{
	public abstract class Namespace12ChangeStores : Namespace11Synchronizers, INamespaceChangeSetStores // Stores
	{
		protected class ChangeSetStoreBinding
		{
			/// <summary>
			/// The store is created from the factory only on the first read of Store.
			/// </summary>
			private readonly Lazy<IChangeSetStore> _store;

			public Dictionary<string, ISynchronizer> Synchronizers { get; private set; }
			public IChangeSetStore Store { get { return _store.Value; } }

			public ChangeSetStoreBinding(Func<IChangeSetStore> factory)
			{
				this._store = new Lazy<IChangeSetStore>(factory);
				this.Synchronizers = new Dictionary<string, ISynchronizer>();
			}
		}

		private readonly Dictionary<string, ChangeSetStoreBinding> _stores;

		public Namespace12ChangeStores() : base()
		{
			_stores = new Dictionary<string, ChangeSetStoreBinding>();

			this.AddHandler<ConnectStoreEvent>(ProcessConnectStore);
		}

		public void AddChangeSetStore(IChangeSetStore store)
		{
			GetStoreBinding(store);
		}

		protected bool IsStoreSynchronized(string key, IEnumerable<string> path)
		{
			lock (_stores)
			{
				if (_stores.TryGetValue(key, out var sb))
					return sb.Synchronizers.ContainsKey(path.ToPath());
			}
			return false;
		}

		/// <summary>
		/// Accepted only while the state implements IAcceptAttributes, and the first connection
		/// moves an Initial namespace into Loading. In any other state the event is reported as
		/// unhandled.
		/// </summary>
		private void ProcessConnectStore(ConnectStoreEvent e)
		{
			if (State is IAcceptAttributes)
			{
				if (State is Initial) SetState(new Loading());
				ConnectStoreSynchronous(e);
			}
			else
				ReportUnhandledEvent(e);
		}

		/// <summary>
		/// A path already bound to this store is left alone, so a repeated event does not create a
		/// second synchronizer. Errors become a queued ErrorEvent.
		/// </summary>
		private void ConnectStoreSynchronous(ConnectStoreEvent e)
		{
			ValidateEventProcessing(true);
			try
			{
				var sb = GetStoreBinding(e.Store);
				ISynchronizer synchronizer;
				var path = e.Path.ToPath();
				if (!sb.Synchronizers.TryGetValue(path, out synchronizer))
				{
					synchronizer = CreateSynchronizer(e.Path, e.Store, e.Interchange, e.Name);
					sb.Synchronizers.Add(path, synchronizer);
					Trace(ShowSynchronization, $"M3584-25: binding {sb.Store.Location.Quote()} synchronizer {(path.Any() ? path.Quote() : "root")} starting ...");
					synchronizer.Collection.Start();
				}
			}
			catch (Exception x) { QueueEvent(new ErrorEvent(x)); }
		}

		/// <summary>
		/// Only the first caller for a key supplies the factory; later callers get the existing
		/// binding, and their factory is never used. For a new key, ReportChangeSetStoreCreated
		/// reads Store after the lock is released, so the factory has run by the time this method
		/// returns.
		/// </summary>
		protected ChangeSetStoreBinding GetStoreBinding(string key, Func<IChangeSetStore> factory)
		{
			var created = false;
			ChangeSetStoreBinding sb;
			lock (_stores)
			{
				if (!_stores.TryGetValue(key, out sb))
				{
					sb = new ChangeSetStoreBinding(factory);
					Trace(ShowSynchronization, $"M3584-24: binding {sb.Store.Location.Quote()} created.");
					_stores.Add(key, sb);
					created = true;
				}
			}

			if (created)
				ReportChangeSetStoreCreated(sb.Store);

			return sb;
		}

		/// <summary>
		/// Stores with the same Location share one binding, and the first store registered is the
		/// one kept.
		/// </summary>
		protected ChangeSetStoreBinding GetStoreBinding(IChangeSetStore store)
		{
			var key = store.Location;
			return GetStoreBinding(key, () => store);
		}

		private void ReportChangeSetStoreCreated(IChangeSetStore store)
		{
		}
	}
}
