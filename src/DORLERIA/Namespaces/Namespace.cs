using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace DORLERIA.Namespaces
{
	using Changes;
	using Interfaces;


	/// <summary>
	/// Defines functionality common to root and child namespace objects.
	/// </summary>
	//
	public abstract class Namespace
	{
		public bool IsEmpty
		{
			get
			{
				lock (_lockobj) { return _elements.Count == 0; }
			}
		}

		public bool IsRoot { get { return _root == null; } }

		/// <summary>
		/// A child namespace returns the root it captured when built. A root namespace returns
		/// itself, which works only if the concrete root implements IRootNamespace.
		/// </summary>
		internal IRootNamespace Root   { get { return _root ?? this as IRootNamespace; } }

		public int LocalIndex{ get { return _index; } }

		protected object SyncRoot => _lockobj;


		private readonly NamespaceEntry _parententry;
		private readonly IRootNamespace _root;
		private readonly object _lockobj = new object();


		// Sorted list of namespace entries comprising this namespace's members. Each NamespaceEntry keeps a sorted
		// list of namespace objects.
		//
		private readonly SortedList<string, NamespaceEntry> _elements;

		private static int _seed = 0;
		private int _index;


		// Default constructor creates a root namespace.
		//
		protected Namespace()
		{
			// Names are compared without case, so "A" and "a" are the same entry, and enumeration
			// follows that order.
			_elements = new SortedList<string, NamespaceEntry>(StringComparer.InvariantCultureIgnoreCase);
			// Interlocked keeps indexes unique across threads, starting at 1. The index is used
			// only for display in ToString.
			_index = Interlocked.Increment(ref _seed);
		}


		// Delegating constructor creates a child namespace.
		//
		internal Namespace(NamespaceEntry entry): this(){ _parententry = entry;; _root = entry.Parent.Root; }


		// Debugging method to produce a 'Namespace' readable string.
		//
		public override string ToString()
		{
			return GetType().Name + "(dorleria:" + _index + ")";
		}


		public string ToDebugString(int depth = 0, int options = 0)
		{
			string pad = new string(' ', depth);
			StringBuilder resultbuilder = new StringBuilder();
			lock (_lockobj)
			{
				foreach (KeyValuePair<string, NamespaceEntry> entry in _elements)
				{
					resultbuilder.AppendLine(pad + entry.Key);
					resultbuilder.Append(entry.Value.ToDebugString(depth + 1, options));
				}
			}
			return resultbuilder.ToString();
		}


		// Allow child namespaces to trigger user notifications.
		//
		internal virtual void TriggerNotifications(WriteContext write)
		{
		}


		// Start a transaction in 'transfer' to write content to a node's content stream.
		//
		protected abstract void Transfer(StreamContentTransfer transfer);


		// Get a descendant namespace pointed to by a descendant path string.
		//
		internal Namespace GetDescendantNamespace(QueryContext qc, int offset = 0)
		{
			// If we're at the end of the path, use ourself.
			//
			Namespace result;
			string[] path = qc.Query.Path;
			if (path == null || path.Length == offset) result = this;
			else
			{
				// If we have more to find, find an item registered by that name and ask it if it has the right
				// namespace. If it doesn't, the client query is invalid.
				//
				NamespaceItem item = null;
				string name = path[offset];
				// Returns null when a path segment has no item at or before NotAfter, and the walk
				// stops there.
				if (!TryGetItem(name, qc.Query.NotAfter, out item)) return null;

				// Recurse until we have the last namespace. Update parent and name to hold that information for returning
				// in all query results.
				//
				qc.Parent      = qc.Current;
				qc.NameInParent= name;
				qc.Current     = item.Namespace;
				result         = qc.Current.GetDescendantNamespace(qc, offset + 1);
			}
			return result;
		}


		// Propagate the notification up the tree so that all new changes are recorded as they are completed in the
		// application thread.
		//
		protected virtual void TriggerInserted(ChangeSet output)
		{
			Root.TriggerInserted(output);
		}


		// Notify completions thru notification chain.
		//
		protected virtual void TriggerCompleted(ChangeSet output)
		{
			// Only frozen change-sets may reach the root's completion handlers, so they cannot
			// change while being reported.
			if (output.IsFrozen)
				Root.TriggerCompleted(output);
			else
				throw new InvalidOperationException("E2058-08: namespace expected a frozen change-set.");
		}


		private bool TryGetItem(string name, DateTime? notafter, out NamespaceItem item)
		{
			item = null;
			lock (_lockobj)
			{
				if (_elements.TryGetValue(name, out NamespaceEntry entry)) item = entry.GetCurrent(notafter);
			}
			return item != null;
		}




		private IEnumerable<NamespaceItem> ReadItems(NamespaceEntry entry, ReadOptions sarg)
		{
			IEnumerable<NamespaceItem> result;

			// MUST spec whether to include history in search.
			//
			if (sarg.IncludeHistory)
				result = entry.GetItemsInRange(sarg.NotAfter, null); // Read all items in range.
			else
				result = entry.GetCurrent(sarg.NotAfter) is NamespaceItem current ? new NamespaceItem[] { current } : new NamespaceItem[0]; // Read latest item in range.

			return result;
		}





		// Read all elements of this namespace into 'list' as specified by a query context.
		//
		internal void ReadElements(QueryContext qc, int depth, IChangeContainer list)
		{
			// Take a copy of the element list under the lock.
			//
			List<KeyValuePair<string, NamespaceEntry>> namelist;
			lock (_lockobj)
			{
				// Copying lets child reads run without holding this lock, so a slow subtree does
				// not block writers to this namespace.
				namelist = _elements.ToList();
			}
			foreach (KeyValuePair<string, NamespaceEntry> nameentry in namelist)
			{
				ReadElement(qc, nameentry.Key, nameentry.Value, depth, list);
			}
		}


		// Read a Namespace element. See notes on 'ReadElements'.
		//
		internal void ReadElement(QueryContext qc, string name, NamespaceEntry entry, int depth, IChangeContainer list)
		{
			name   = name  ?? qc.NameInParent;
			// The entry passed in might be null if the caller is in charge of passing in the right name, which
			// is only the case if we're the root namespace. In this case, we just set the entry to our namespace
			// entry, which should also be null.
			entry  = entry ?? _parententry;

			ReadOptions sarg = qc.Query;

			// If we have a namespace entry, ask it for the range of items we're looking for according to the search
			// argument's cutoff criteria. If we don't have an entry, we're the root so return the root radical. In
			// this case, 'name' ends up as "$".
			//
			IEnumerable<NamespaceItem> itemlist; 
			if (entry != null)
				itemlist = ReadItems(entry, sarg); // selects the latest 'NotAfter' time.
			else
			{
				// Only the root has no parent entry, so it stands in for itself as a synthetic
				// root item named "$".
				NamespaceItem root = new NamespaceItem(this, new ChangeRadical(Template.root));
				itemlist = new NamespaceItem[] { root };
				name = "$";
			}

			// Write all the changes in the input list.
			//
			bool writechildren;
			foreach (NamespaceItem item in itemlist)
			{
				if (item.R.Kind != Template.delete || qc.Query.IncludeDeleted)
				{
					Change newelement = new Change(name, item.R);
					list.AddElement(newelement);

					// Determine whether to write children based on the parameters.
					//
					writechildren = true;

					// Do not write children if the element is deleted.
					//
					if (writechildren && item.R.Kind == Template.delete) writechildren = false;

					if (writechildren)
					{
						// Depth is counted from the starting element, so with MaximumDepth 0 only
						// that element is written and none of its children.
						if (sarg.MaximumDepth != null) writechildren = depth < sarg.MaximumDepth.Value;
					}

					// Read down the tree if we're supposed to.
					//
					if (writechildren) item.Namespace.ReadElements(qc, depth + 1, newelement);
				}
			}
		}


		// Add new elements to the end of existing lists. If no list exists, create one. Elements are added
		// by moving old radicals to the clock radical (one with the largest clock value) and joining them
		// to the incoming changes.
		//
		internal void AddElements(WriteContext write)
		{
			foreach (Change change in write.Input.Elements)
			{
				using (WriteContext newwrite = new WriteContext(write, change))
				{
					if (newwrite.OutputContainer != null) AddElement(newwrite);
				}
			}
		}

		private void AddElement(WriteContext write)
		{
			NamespaceEntry entry;
			Namespace ns = null;
			Change change;
			string name;
			change = write.InputChange;
			name = change.Name;
			lock (_lockobj)
			{
				if (!_elements.TryGetValue(name, out entry))
				{
					// A delete for a name that does not exist is dropped only when the options say
					// so. Otherwise it creates an entry that records the delete.
					if (change.Kind == Template.delete && write.Options.IgnoreIneffectiveDeletes)
						write.DiscardOutput();
					else
					{
						// new namespace entry
						if (change.Kind == Template.any)
						{
							// A wildcard change on a new name defaults to directory kind. The
							// output change is updated too, so readers see the same kind.
							change = change.WithKind(Template.directory);
							write.OutputChange.WithKind(change.Kind);
						}
						entry = new NamespaceEntry(this);
						_elements.Add(name, entry);
					}
				}
				else
				{
					// Namespace entry exists. Handle transition change from 'undefined'.
					// Namespaces never transition back to 'undefined'.
					//
					if (change.Kind == Template.any)
					{
						// An existing entry must have a current item. A wildcard change keeps that
						// item's radical, and its namespace is used to recurse without inserting.
						NamespaceItem item = entry.GetCurrent(null);
						if (item == null) throw new InvalidOperationException("E2743-15: namespace current item expected.");
						ns = item.Namespace;

						// This is a wildcard change. Update 'change' and 'write' with the current radical. 'ns' will be used by the
						// insertion logic to identify insertion cases in which the change is a non-wild card.
						//
						change = change.WithRadical(item.R);
						write.OutputChange.WithRadical(item.R);
					}
				}
				if (entry == null) ns = null;		// Not a namespace insertion.
				else if (ns == null) ns = entry.Add(write);
			}
			var disposition = write.OutputDisposition;
			// Runs outside the lock, so the root's pre-write handling cannot deadlock against this
			// namespace.
			if (disposition >= ChangeDisposition.added) Root.BeforeWriteChange(write);
			// Child changes are applied only after the parent's entry exists, so the recursion
			// always has a target namespace.
			if (ns != null) ns.AddElements(write);
		}
	}
}
