using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Namespaces.Strategies;
using Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DORLERIA.Namespaces;

/// <summary>
/// Computes the change set that turns tree a into tree b, walking both child lists in name order as
/// a merge join, with the strategy deciding each same-name pair.
/// </summary>
public class NamespaceComparer
{
	public NamespaceComparerStrategy Strategy { get; set; }

	private IComparer<string> _namecompare = new DORLERIA.Comparers.FileNameComparer();

	public NamespaceComparer()
	{
		Strategy = new DefaultNamespaceComparerStrategy();
	}

	public override string ToString() { return GetType().Name; }

	[Conditional("VERBOSE")]
	private void Trace(int depth,string format, params object[] args) {
		format = "[" + this + "] " + new String(' ', 3*depth) + format;
		Log.Debug(format, args);
	}

	// Compare two namespace nodes and return the difference from the perspective of a.
	public ChangeSet Difference(INamespaceNode a, INamespaceNode b)
	{
		ChangeSet changes = ChangeSetFactory.CreateChangeSet(); // this is the output of this function.

		// Recurse on the children to create the solution.
		Recurse(changes, a, b, 0);

		// done...
		return changes;
	}
	public ChangeSet Difference(ChangeSet a, ChangeSet b)
	{			
		RootNamespace rna = new RootNamespace().WithChangeSet(a);
		RootNamespace rnb = new RootNamespace().WithChangeSet(b);

		return Difference(
			new NamespaceNode(rna),
			new NamespaceNode(rnb)
		);
	}

	private enum State { move, value, eof }

	/// <summary>
	/// Returns true when this level, or any level below, produced at least one counted change, so
	/// the caller can keep an otherwise empty container change.
	/// </summary>
	private bool Recurse(IChangeContainer container, INamespaceNode a, INamespaceNode b, int depth = 0)
	{
		var ea = a.GetChildren(true).GetEnumerator();
		var eb = b.GetChildren(true).GetEnumerator();
		int count = 0;
		State sa = State.move;
		State sb = State.move;
		INamespaceNode na;
		INamespaceNode nb;
		// Each pass consumes one side or both; a side marked move is advanced on the next pass,
		// and the loop ends when both sides are exhausted.
		while(true)
		{
			// move a sequence forward...
			
			if (sa==State.move) sa = (ea.MoveNext())? State.value : State.eof;
			if (sb==State.move) sb = (eb.MoveNext())? State.value : State.eof;

			na = (sa==State.value)? ea.Current : NamespaceNode.NullNode;
			nb = (sb==State.value)? eb.Current : NamespaceNode.NullNode;

			// both sequences are exhausted.
			if (na.IsNull && nb.IsNull) break;

			Trace(depth,"([{0}] {1}{2}) <=> ([{3}] {4}{5})",
				na.Path.Last(),
				na.R?.ToDebugString(),
				(na.N is RootNamespace)?"(root)" : "",
				nb.Path.Last(),
				nb.R?.ToDebugString(),
				(nb.N is RootNamespace)?"(root)" : ""
			);
			
			NamespaceComparerActionCode action = NamespaceComparerActionCode.none;

			// A name present only in a becomes a delete and only a advances; a name present only
			// in b becomes a pass and only b advances.
			if (na.IsNull || nb.IsNull) 
			{
				action = (nb.IsNull)? NamespaceComparerActionCode.delete : NamespaceComparerActionCode.pass;
				sa = (nb.IsNull)? State.move : sa;
				sb = (na.IsNull)? State.move : sb;
			}
			else 
			{
				string stema = na.Path.Last();
				string stemb = nb.Path.Last();
				// Children must come in the same order this comparer uses, otherwise matching
				// names would be missed and reported as a delete plus a pass.
				int order = _namecompare.Compare(stema,stemb);
				if (order < 0) 
				{
					action = NamespaceComparerActionCode.delete;
					sa = State.move;
				}
				else if (order > 0) 
				{
					action = NamespaceComparerActionCode.pass;
					sb = State.move;
				}
				else
				{
					// resolve the conflict between the two radicals using the strategy.
					action = CompareChanges(ea.Current.R,eb.Current.R);		
				}
			}

			Change? c = null;
			INamespaceNode cna = NamespaceNode.NullNode;
			INamespaceNode cnb = NamespaceNode.NullNode;

			bool add = true;
			bool recurse = true;

			// a: map the action onto the underlying source or dest repository
			action = Strategy.ConvertAction(action,na,nb);

			switch (action)
			{	
				case NamespaceComparerActionCode.pass:
				
					c = CopyChange(nb);
					cnb = nb;

					// advance the destination pointer...
					sb = State.move;
					count++;
				break;

				case NamespaceComparerActionCode.delete:
				{ 
					// tricky -- don't create a delete on a delete...
					if (na.R.Kind != Template.delete) 
					{
						// generate a delete.
						c = ChangeSetFactory.Delete(na.Path.Last());
						count++;
					}
					else { add = false; }

					// advance the source pointer.
					sa = State.move;

					// skip recursion
					recurse = false;
					break;
				}
				case NamespaceComparerActionCode.none:
				{
					// no recursion.
					sb = State.move;
					sa = State.move;
					recurse = false;
					
					// and nothing to add.
					add = false;
				break;
				}
				default:
				{
					// compute the change's content..
					switch (action)
					{
						case NamespaceComparerActionCode.replace:
							c = CopyChange(nb);
							count++;
						break;

						case NamespaceComparerActionCode.update:
							c = CopyChange(nb).WithChangeTime(null);
							count++;
						break;

						// A skipped entry is still recursed into; it is added only if some child
						// produced a change.
						case NamespaceComparerActionCode.skip:
							c = CopyChange(na);
							add = false;
						break;
					}

					// next round
					cna = na;
					cnb = nb;
					sb = State.move;
					sa = State.move;
				break;
				}				
			}

			// recurse down a tree...
			if (recurse && Recurse(c!,cna, cnb, depth+1))
			{
				add = true;
				count++;
			}

			// add the result to the output
			if (add) 
			{
				container.AddElement(c);
			}
		}

		// changes occurred in this context/recursion, return that fact.
		return ((count)>0);
	}

	private NamespaceComparerActionCode CompareChanges(ChangeRadical ra, ChangeRadical rb)
	{
		return Strategy.ResolveConflict(ra,rb);
	}

	private Change CopyChange(INamespaceNode node)
	{
		// Make a shallow copy of the Change (and radical)...
		Change c = ChangeSetFactory.Change(node.Path.Last(),node.R);
		// With merged directories, container timestamps are dropped so differing directory times
		// do not count as changes.
		if (c.Kind.IsContainer() && Strategy.MergeDirectories) c = c.WithNoTimes();
		return c;
	}

	/// <summary>
	/// Missing times compare as default DateTime, so two null times are equal.
	/// </summary>
	private bool AreEqualRadicals(ChangeRadical a, ChangeRadical b)
	{
		var t1 = a.ChangeTime ?? new DateTime();
		var t2 = b.ChangeTime ?? new DateTime();
		var i1 = a.Incarnation ?? new DateTime();
		var i2 = b.Incarnation ?? new DateTime();

		return a.Kind == b.Kind && t1 == t2 && i1 == i2; 
	}
}
