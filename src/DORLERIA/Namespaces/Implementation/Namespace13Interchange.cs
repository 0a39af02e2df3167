/*
 * Turns attribute inserts whose content is an interchange into store connections. An insert is
 * queued as an AttributeInsertEvent before the base handler runs. When that event is applied,
 * IInterchange content gets a store binding keyed by location and anchor, and a ConnectStoreEvent
 * is queued if the attribute's path has no synchronizer on that store yet.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Serialization;
using Common;
using System.Collections.Generic;

namespace DORLERIA.Namespaces.Implementation
{
	public abstract class Namespace13Interchange : Namespace12ChangeStores // Interchange
	{

		public Namespace13Interchange() : base()
		{
		}

		protected override void OnAttributeInsert(NamespaceEventArgs e)
		{
			Trace(ShowAttributes, $"R3584-04: attribute {e.Change.Name.Quote()} insert in state [{State}] ...");
			QueueEvent(new AttributeInsertEvent(e));
			base.OnAttributeInsert(e);
		}
		protected override void OnApplyAttributeInsert(AttributeInsertEvent e)
		{
			base.OnApplyAttributeInsert(e);
			if (e.Change.Content is IInterchange i)
				InstallInterchange(e.Args.Path, e.Args.Name, i);
		}

		private void InstallInterchange(IEnumerable<string> path, AttributeName aname, IInterchange interchange)
		{
			// The same location with a different anchor gives a separate binding.
			// CreateChangeSetStore is called only when the binding is new.
			var key = interchange.Location + ":anchor:" + interchange.Anchor.ToBase32();
			var storebinding = GetStoreBinding(key, () => CreateChangeSetStore(interchange));
			if (!storebinding.Synchronizers.ContainsKey(path.ToPath()))
				QueueEvent(new ConnectStoreEvent(storebinding.Store, path, interchange, aname));
		}
	}
}
