/*
 * Base class for comparison strategies: subclasses resolve conflicts between two radicals and
 * choose whether directories merge, while ConvertAction returns the action unchanged unless a
 * subclass overrides it.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using Common;

namespace DORLERIA.Namespaces;

public abstract class NamespaceComparerStrategy
{
	public abstract bool MergeDirectories { get ; }
	public abstract NamespaceComparerActionCode ResolveConflict(ChangeRadical ra, ChangeRadical rb);
	public bool UseNonExactTimes { get; set; }

	public override string ToString() { return GetType().Name; }
	protected void Trace(string message) { Log.Debug("[{0,-30}] {1}", this, message); }

	public virtual NamespaceComparerActionCode ConvertAction(NamespaceComparerActionCode action, INamespaceNode a, INamespaceNode b) { return action; }
}
