/*
 * Keeps a tree of synchronizer collections keyed by path and runs synchronizer lifecycle work as
 * queued namespace events, using a handler registered per event type in the constructor. When a
 * change set completes, SynchronizerFiltration copies it and, for each change whose path has a
 * collection, builds a separate per-collection change set. Each per-collection set is queued as a
 * CollectionPushEvent, and the frozen copy then goes to the collection found for a null path.
 * Stopping synchronizers are tracked in a set, and unloading is refused until every one of them
 * has reported termination.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Namespaces.Implementation
{
	public abstract class Namespace11Synchronizers : Namespace10, ISynchronizerHost
	{
		/// <summary>
		/// Queued event that pairs a collection with the change set to push into it; a null for
		/// either throws ArgumentNullException at construction.
		/// </summary>
		private class CollectionPushEvent : NamespaceEvent
		{
			public readonly ISynchronizerCollection C;
			public readonly ChangeSet CS;

			public CollectionPushEvent(ISynchronizerCollection c, ChangeSet cs) : base()
			{
				this.C = c ?? throw new ArgumentNullException();
				this.CS = cs ?? throw new ArgumentNullException();
			}

			public override string ToString() { return base.ToString() + "(" + DigestFormatter.To7String(CS.ID) + ")"; }
		}

		private class SynchronizerFiltration : ChangeFiltration
		{
			private readonly Namespace11Synchronizers _parent;
			/// <summary>
			/// One accumulating change set per collection, filled during a single Copy;
			/// OnChangeSetCompleted makes a new filtration for each completed change set.
			/// </summary>
			private readonly Dictionary<ISynchronizerCollection, ChangeSet> _changes;

			public IDictionary<ISynchronizerCollection, ChangeSet> Changes { get { return _changes; } }

			public SynchronizerFiltration(Namespace11Synchronizers parent) : base()
			{
				this._parent = parent;
				this._changes = new Dictionary<ISynchronizerCollection, ChangeSet>();
			}

			/// <summary>
			/// Only a change whose path maps exactly to a collection is split; other changes pass
			/// through untouched. The first such change for a collection creates that collection's
			/// set from a header clone of the source change set. Every element goes into the
			/// collection's set, while the change passed on is replaced by a clone of the original
			/// that also receives the elements whose content is IInterchange. It returns true for
			/// every change.
			/// </summary>
			protected override bool TriggerFilterAfter(ChangeSetFilterArgs e)
			{
				var c = _parent.TryGetCollection(e.Path);
				if (c != null)
				{
					ChangeSet s;
					var process = e.Change;
					if (!_changes.TryGetValue(c, out s))
						_changes.Add(c, s = e.ChangeSet.CloneHeader());

					e.Change = process.Clone();
					foreach (var ce in process.Elements)
					{
						if (ShouldIncludeChild(ce))
							s.AddElement(ce);
						if (ShouldIncludeParent(ce))
							e.Change.AddElement(ce);
					}
				}

				return true;
			}

			private bool ShouldIncludeParent(Change c) { return c.Content is IInterchange; }
			private bool ShouldIncludeChild(Change c) { return true; }

		}

		/// <summary>
		/// Collections indexed by path; Synchronizers, TryGetCollection, GetSynchronizerCollection
		/// and StopSynchronizers access it under _lockobj.
		/// </summary>
		private readonly Tree<ISynchronizerCollection> _synchronizertree;
		/// <summary>
		/// Synchronizers asked to stop but not yet terminated. It is a set, so a second stop
		/// request for the same synchronizer does not call Stop again.
		/// </summary>
		private readonly HashSet<ISynchronizer> _unloading;

		private readonly object _lockobj = new object();
		public sealed override IEnumerable<ISynchronizerCollection> Synchronizers
		{
			get
			{
				lock (_lockobj) { return _synchronizertree.All().ToList(); }
			}
		}

		public Namespace11Synchronizers()
		{
			this._synchronizertree = new Tree<ISynchronizerCollection>();
			this._unloading = new HashSet<ISynchronizer>();

			this.AddHandler<SynchronizerStartEvent>(ProcessSynchronizerStart);
			this.AddHandler<SynchronizerStopEvent>(ProcessSynchronizerStop);
			this.AddHandler<SynchronizerLoadedEvent>(ProcessSynchronizerLoaded);
			this.AddHandler<CollectionLoadedEvent>(ProcessCollectionLoaded);
			this.AddHandler<CollectionPushEvent>(ProcessCollectionPush);
			this.AddHandler<SynchronizerTerminatedEvent>(ProcessSynchronizerTerminated);
		}

		private void ProcessSynchronizerStart(SynchronizerStartEvent e) { e.SY.Start(); }

		private void ProcessSynchronizerLoaded(SynchronizerLoadedEvent e) { e.SY.Collection.Validate(); }

		private void ProcessCollectionLoaded(CollectionLoadedEvent e)
		{
			// Only the root collection, with an empty path, triggers the root-loaded hook. A
			// failure in that hook becomes a queued ErrorEvent instead of escaping the handler.
			if (e.C.Path.Length == 0)
				try { OnRootSynchronizerCollectionLoaded(); } catch (Exception x) { QueueEvent(new ErrorEvent(x)); }
		}

		private void ProcessCollectionPush(CollectionPushEvent e) { e.C.Push(e.CS); }

		private void ProcessSynchronizerStop(SynchronizerStopEvent e)
		{
			if (_unloading.Add(e.SY))
				e.SY.Stop();
		}

		private void ProcessSynchronizerTerminated(SynchronizerTerminatedEvent e)
		{
			// Removing the last pending synchronizer queues one ValidateUnloadEvent. A termination
			// for a synchronizer that was never marked as stopping changes nothing.
			if (_unloading.Remove(e.SY) && !_unloading.Any())
				QueueEvent(new ValidateUnloadEvent());
		}

		#region
		/// <summary>
		/// Used when a synchronizer reports that it is stopping. It shares the _unloading set with
		/// SynchronizerStopEvent, so Stop runs at most once while that synchronizer is pending.
		/// </summary>
		void ISynchronizerHost.ReportSynchronizerStopping(ISynchronizer argument)
		{
			ValidateEventProcessing(true);
			if (_unloading.Add(argument))
				argument.Stop();
		}


		protected override void OnClose()
		{
			base.OnClose();
			ValidateEventProcessing(true);
			StopSynchronizers();
		}

		/// <summary>
		/// Any pending stop vetoes unloading and adds a reason that lists the pending
		/// synchronizers.
		/// </summary>
		protected override bool OnCanUnload(List<string> reasons)
		{
			var result = base.OnCanUnload(reasons);
			if (_unloading.Any())
			{
				reasons.Add("Unloading(" + _unloading.ToSeparatorList() + ")");
				result = false;
			}

			return result;
		}
		#endregion

		protected ISynchronizerCollection TryGetCollection(IEnumerable<string> path)
		{
			lock (_lockobj) { return _synchronizertree.Get(path); }
		}

		/// <summary>
		/// A null path becomes an empty path, the root. Lookup and insert share one lock, so two
		/// callers asking for the same new path get the same collection.
		/// </summary>
		protected override ISynchronizerCollection GetSynchronizerCollection(IEnumerable<string> path, bool createif)
		{
			path ??= new string[0];
			ISynchronizerCollection result;
			lock (_lockobj)
			{
				result = _synchronizertree.Get(path);
				if (result == null && createif)
				{
					result = new SynchronizerCollection(this, path);
					_synchronizertree.Set(path, result);
				}
			}

			return result;
		}

		/// <summary>
		/// Creates the collection if needed and adds the new ControlledSynchronizer to it; starting
		/// the collection is left to the caller.
		/// </summary>
		protected ISynchronizer CreateSynchronizer(IEnumerable<string> path, IChangeSetStore store, IInterchange interchange, AttributeName name)
		{
			var collection = GetSynchronizerCollection(path, true);
			var result = new DORLERIA.Synchronizers.ControlledSynchronizer(collection, store, interchange, name);
			collection.Add(result);
			return result;
		}

		/// <summary>
		/// Order matters: OnChangeSetInserted may replace the change set, then filtration builds
		/// the per-collection sets, and the copy is frozen before anything is queued.
		/// Per-collection pushes are queued first; then the collection returned by
		/// TryGetCollection(null), if there is one, receives the whole frozen change set.
		/// </summary>
		protected override void OnChangeSetCompleted(ChangeSet cset)
		{
			if (ShowChangeSet)
				Log.CreateDebug()
					.WithHeader("M2444-01: namespace [{0}] change {1} applying {2} change(s) ...", this, DigestFormatter.To20String(cset.ID), cset.TotalCount())
					.WithData(cset.ToDebugString())
					.WithData(cset.ToXml())
					.Submit();

			cset = OnChangeSetInserted(cset);
			var filtration = new SynchronizerFiltration(this);
			cset = filtration.Copy(cset);
			cset = ValidateOutgoingChangeSet(cset);

			foreach (var entry in filtration.Changes)
			{
				var syncols = entry.Key;
				QueueEvent(new CollectionPushEvent(syncols, entry.Value));
			}
			{
				var syncol = TryGetCollection(null);
				if (syncol != null)
					QueueEvent(new CollectionPushEvent(syncol, cset));
			}
		}

		/// <summary>
		/// Takes the last collection that AllAlongPresent yields for the transfer path and yields
		/// the repository of each of its synchronizers. If nothing is yielded, because there is no
		/// collection or it has no synchronizers, the base destinations are used instead. As an
		/// iterator, it runs only when the caller enumerates the result.
		/// </summary>
		protected override IEnumerable<object> QueryTransferDestinations(StreamContentTransfer transfer)
		{
			var count = 0;
			var syncol = _synchronizertree.AllAlongPresent(transfer.Path).LastOrDefault();
			if (syncol != null)
			{
				foreach (var storeSynchronized in syncol.Synchronizers
					.Select(e => e.Repository))
				{
					count++;
					yield return storeSynchronized;
				}
			}

			if (count == 0)
				foreach (var s in base.QueryTransferDestinations(transfer))
					yield return s;
		}


		void ISynchronizerHost.QueueEvent(SynchronizerHostEvent e) { QueueEvent(e); }

		/// <summary>
		/// Copies the collections under the lock and calls Stop after releasing it, so no Stop call
		/// runs while _lockobj is held.
		/// </summary>
		private void StopSynchronizers()
		{
			IEnumerable<ISynchronizerCollection> syncols;
			lock (_lockobj)
				syncols = _synchronizertree.All().ToList();

			foreach (var s in syncols)
				s.Stop();
		}

		private ChangeSet ValidateOutgoingChangeSet(ChangeSet cset) { return cset.Freeze(); }

	}
}
