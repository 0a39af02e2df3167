using DORLERIA.Changes;
using DORLERIA.Interfaces;
using System;

namespace DORLERIA.Namespaces;

/// <summary>
/// Stands in for a missing side in comparisons; it has an empty path and accessing its radical
/// throws.
/// </summary>
class NullNamespaceNode : INamespaceNode
{
	public bool IsNull => true;
	public INamespaceIO N => null!;
	public ChangeRadical R => throw new InvalidOperationException("a null namespace node has no radical.");
	public string[] Path => new string[0]; // this is empty because the node doesn't exist, so there is no Path.
}
