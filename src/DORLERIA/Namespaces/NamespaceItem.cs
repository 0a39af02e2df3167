using DORLERIA.Changes;
using Common;
using System;

namespace DORLERIA.Namespaces;

// a single version of a namespace entry
class NamespaceItem
{
	// this is the associated namespace...
	public readonly ChangeRadical R;
	public readonly Namespace Namespace;

	/// <summary>
	/// Both parts are required; a version always has a radical and a namespace.
	/// </summary>
	public NamespaceItem(Namespace n, ChangeRadical r)
	{
		Namespace = n ?? throw new ArgumentNullException();
		R = r ?? throw new ArgumentNullException();
	}
}
