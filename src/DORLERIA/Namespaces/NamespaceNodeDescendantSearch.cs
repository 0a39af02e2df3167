using DORLERIA.Changes;
using DORLERIA.Interfaces;
using Common;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Namespaces;

// a class to search the descendants of a namespace node
class NamespaceNodeDescendantSearch
{
	private readonly INamespaceNode _container;

	public NamespaceNodeDescendantSearch(INamespaceNode container)
	{
		_container = container;
	}

	/// <summary>
	/// Returns the deepest existing node on the path; the names below it that could not be found
	/// are returned in remaining, in order.
	/// </summary>
	public INamespaceNode TryGetDescendant(IEnumerable<string> path, out string[] remaining)
	{
		INamespaceNode current = _container;

		// walk down the path as far as it exists, and collect the elements that could not be found.
		List<string> unsearched = new List<string>();

		int count = 0;
		foreach (string element in path)
		{
			// Once one element is missing, count becomes 1 and no further reads happen; every
			// later element goes straight into remaining.
			if (count == 0)
			{
				// set-up a new read request for a shallow probe.
				IEnumerable<string> subpath = current.Path.Concat(new[] { element });
				// Depth 0 with IncludeSelf reads just the single entry, not its subtree.
				ReadOptions options = new ReadOptions()
				{
					IncludeSelf = true, MaximumDepth = 0, Path = subpath.ToArray()
				};

				// get the change out of the namespace by reading it and converting it to a Change.
				var set = current.N.Read(options);
				if (set != null && !set.IsEmpty)
				{
					var x = set.Elements.First();
					current = new NamespaceNode(current,x);
				}
				else 
				{
					count = 1;
				}
			}

			if (1 == count)
			{
				// count the unsearched bits for the caller.
				unsearched.Add(element);
			}
		}

		// capture the unsearched... for the remainder...
		remaining = unsearched.ToArray();

		// done... 
		return current;
	}	
}
