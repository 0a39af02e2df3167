using DORLERIA.Changes;
using DORLERIA.Comparers;
using DORLERIA.Extensions;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DORLERIA.Namespaces;

// a class to store all the change versions of a namespace entry
class NamespaceEntry
{
	// incarnations are lineages of changes
	private readonly Dictionary<DateTime,Namespace> _incarnations;

	// this class manages the versions of one namespace across time.
	private readonly SortedList<DateTime, NamespaceItem> _changes;

	public Namespace Parent { get; }

	public NamespaceEntry(Namespace parent)
	{
		Parent = parent;
		_incarnations = new Dictionary<DateTime,Namespace>();
		// Descending order makes the first element the newest, which GetCurrent and the range
		// queries rely on.
		_changes = new SortedList<DateTime, NamespaceItem>(new DescendingDateTimeComparer());
	}
	internal string ToDebugString(int depth, int options) 
	{ /*kvp Key:DateTime, Value:Namespace|NamespaceItem*/
		// Bit 0x1 prints incarnations, bit 0x2 prints versions; with neither set, versions are
		// printed.
		bool printincarnations = (0x1 & options) != 0;
		bool printversions = (0x2 & options) != 0;
		string N = new String(' ',depth++);
		StringBuilder sb = new StringBuilder();
		if (printincarnations) 
		{
			sb.AppendLine($"{N}incarnations");
			foreach (var kvp in _incarnations) {
				var ns1 = kvp.Value;
				string kstr = $"{N}{kvp.Key.Encode()}";
				sb.Append(kstr.PadRight(40));
				sb.AppendLine(ns1.ToString());
			}
		}
		if (printversions || !printincarnations) 
		{
			sb.AppendLine($"{N}versions");
			foreach (var kvp in _changes) {
				var vitem = kvp.Value;
				var ns2 = vitem.Namespace;
				string kstr = $"{N}{kvp.Key.Encode()}";
				sb.Append(kstr.PadRight(40));
				sb.Append(ns2.ToString().PadRight(24));
				sb.Append(vitem.R.Kind.ToString().PadRight(12));
				sb.AppendLine();
				if (!ns2.IsEmpty)
				{
					var s = ns2.ToDebugString(depth+1,0);
					sb.Append(s);
				}
			}
		}
		return sb.ToString();			
	}

	// add a change to this timeline...
	public Namespace Add(WriteContext write)
	{
		// get all of these things straightened out.
		Change c;
		ChangeRadical r;
		DateTime incarnation;
		DateTime timestamp;

		ValidateWriteContext(write,out c,out r, out timestamp, out incarnation);

		// see if something already exists in the timeline...
		NamespaceItem item;
		ChangeDisposition disposition;
		
		// One item per timestamp: a repeated timestamp is ignored unless a delete replaces a
		// non-delete at that time.
		if (!_changes.TryGetValue(timestamp,out item)) 
		{
			// the timestamp hasn't been seen, so add the change to its incarnation.
			item = AddChange(timestamp,GetIncarnation(incarnation),r);
			// A new change may be older than the newest, in which case it is recorded as history
			// rather than added.
			disposition = (item == GetCurrent())?ChangeDisposition.added:ChangeDisposition.history;
		}
		else if (c.Kind == Template.delete && item.R.Kind != Template.delete)
		{
			// remove the previous item.
			_changes.Remove(timestamp);
			item = AddChange(timestamp,GetIncarnation(incarnation),r);
			disposition = ChangeDisposition.deleted;
		}
		else {
			disposition = ChangeDisposition.unmodified;
			// The stored radical is reported back so the caller sees what the timeline actually
			// holds.
			r = item.R;
		}

		// add to the result...
		write.UpdateOutput(r, disposition);

		// done!
		return item.Namespace;
	}

	// the current state is the most recent change for this name.
	public NamespaceItem? GetCurrent(DateTime? notafter = null)
	{
		IEnumerable<KeyValuePair<DateTime, NamespaceItem>> items = _changes;

		// With no bound, this is simply the newest item; null when the timeline is empty.
		if (notafter != null)
			items = items.Where(kvp => kvp.Key <= notafter.Value);

		// done...
		return items.Select(kvp =>kvp.Value).FirstOrDefault();
	}	

	/// <summary>
	/// Both bounds are inclusive; because of the ordering, results come newest first.
	/// </summary>
	public IEnumerable<NamespaceItem> GetItemsInRange(DateTime? notafter = null, DateTime? notbefore = null)
	{
		IEnumerable<KeyValuePair<DateTime, NamespaceItem>> items = _changes;

		if (notafter != null)
			items = items.Where(kvp => kvp.Key <= notafter.Value);
		
		if (notbefore != null)
			items = items.Where(kvp => kvp.Key >= notbefore.Value);

		// done...
		return items.Select(kvp =>kvp.Value);
	}	

	private void ValidateWriteContext(WriteContext write, out Change c, out ChangeRadical r, out DateTime t, out DateTime j)
	{
		// pull out the relevant components of write context.
		c = write.InputChange;
		r = c.R;

		// some validation here...
		if (r.Kind == Template.any)
		{
			throw new ArgumentException("E2743-10: DORLERIA radical kind " + r.Kind + " was unexpected.");
		}

		// author -- this is about eventual responsibility for the action.
		r = ValidateAuthor(write,r);

		// change-time -- a real-time timestamp for this change
		r = ValidateChangeTime(write,r);
		// Never null here, since ValidateChangeTime throws otherwise.
		t = r.ChangeTime!.Value;

		// incarnation -- a way to track renames or laminar history continuity
		r = ValidateIncarnation(write,r);
		j = r.Incarnation!.Value;
	}

	// if no author is passed in, use the author of the inbound change set.
	private ChangeRadical ValidateAuthor(WriteContext write, ChangeRadical r)
	{
		if (r.Author == null) r = r.WithAuthor(write.InputChangeSet.Author);
		return r;
	}

	// if no change time is passed in, use the change-time of the output change set.
	private ChangeRadical ValidateChangeTime(WriteContext write, ChangeRadical r)
	{
		if (r.ChangeTime == null || write.Options.ForceChangeSetChangeTime) r = r.WithChangeTime(write.OutputChangeSet.ChangeTime);
		if (r.ChangeTime == null) throw new ArgumentException("E2743-11: DORLERIA change-time is required.");
		return r;
	}

	// if no incarnation is passed in, use the incarnation of the current item unless it is a delete, otherwise the change time.
	private ChangeRadical ValidateIncarnation(WriteContext write, ChangeRadical r)
	{
		if (r.Incarnation == null)
		{
			// A new change continues the current lineage unless that lineage ended in a delete;
			// then it starts a new one keyed by its own change time.
			DateTime? incarnation = GetCurrent() switch {
				NamespaceItem x when x.R.Kind != Template.delete => x.R.Incarnation,
				_ => r.ChangeTime,
			};
			r = r.WithIncarnation(incarnation);
		}
		if (r.Incarnation == null) throw new ArgumentException("E2743-12: DORLERIA incarnation required.");
		return r;
	}

	private Namespace GetIncarnation(DateTime j)
	{
		// Either get or add an incarnation on demand.
		if (!_incarnations.TryGetValue(j, out Namespace? incarnation))	
		{
			// Versions sharing an incarnation share one child namespace, so contents carry over
			// across versions.
			_incarnations.Add(j,incarnation = new ChildNamespace(this));
		}
		return incarnation;
	}

	private NamespaceItem AddChange(DateTime t, Namespace destination, ChangeRadical r)
	{
		// create a new item for the destination namespace.
		NamespaceItem value = new NamespaceItem(destination,r);

		// insert it into our timeline.
		_changes.Add(t,value);

		// the value result now.
		return value;
	}

}
