/*
 * A top-level namespace that never reports any repository as preferred.
 */
using DORLERIA.Namespaces.Implementation;

namespace DORLERIA.Namespaces;

public class RootNamespace : Namespace0Z
{
	public RootNamespace() : base() { }
	protected override bool IsPreferredRepository(object repository) { return false; }
}
