/*
 * Carries a namespace event: either a code with a change set and an optional path, or a code with
 * a path plus an optional change and attribute name.
 */
using DORLERIA.Changes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Namespaces;

public class NamespaceEventArgs : EventArgs
{
	public readonly NamespaceEventCode Code;
	public readonly ChangeSet ChangeSet;
	public readonly IEnumerable<string> Path;
	public readonly AttributeName Name;
	public readonly Change Change;

	public NamespaceEventArgs(NamespaceEventCode code, ChangeSet cset, IEnumerable<string>? path=null)
	{
		Code = code;
		ChangeSet = cset;
		// The path is snapshotted into an array; when none is given it stays null.
		Path = (path != null)? path.ToArray() : null!;
	}
	public NamespaceEventArgs(NamespaceEventCode code, IEnumerable<string> path, Change? change = null, AttributeName? name = null)
	{
		Code = code;
		Path = path;
		Change = change!;
		Name = name!;
	}
}
