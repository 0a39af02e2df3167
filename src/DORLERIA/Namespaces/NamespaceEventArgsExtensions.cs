using DORLERIA.Changes;
using DORLERIA.Extensions;
using Common;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Namespaces;

public static class NamespaceEventArgsExtensions
{
	/// <summary>
	/// With a change set, yields the rooted paths of the topmost containers that have no container
	/// children; otherwise the event's own path, or an empty list.
	/// </summary>
	public static List<string> GetNotificationPath(this NamespaceEventArgs e)
	{
		// THIS scans down a change set on a notification to extract the path associated with the container that has changed.
		List<string> pathlist = new List<string>();

		ChangeSet? cset = e.ChangeSet;
		if (cset != null) 
		{
			cset.Filter((f)=> {
				if (f.Change.Kind.IsContainer()) 
				{
					if (!f.Change.Elements.Any((g)=>{return g.Kind.IsContainer();})) 
					{
						// this node must have notified interest -- so put add it to the list..
						pathlist.Add(f.Path.ToRootedPath());
						// Returning false stops descent, so each branch contributes at most one
						// path.
						return false; // do not descend further, once a container has been found (within recursion this yields the top of a sub tree)
					}
					return true;
				}
				return false;
			}, false);
		}
		else 
		{
			IEnumerable<string>? path = e.Path;
			if (path != null) 
			{
				pathlist.Add(path.ToRootedPath());
			}			
		}
		
		return pathlist;
	}
}
