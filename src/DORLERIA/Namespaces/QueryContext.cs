/*
 * Holds a read query and where a walk stands: current namespace, its parent and its name there.
 */
using DORLERIA.Interfaces;

namespace DORLERIA.Namespaces;

class QueryContext 
{
	public ReadOptions Query { get; private set; }
	
	public Namespace Current { get; set; }
	public Namespace Parent { get; set; }

	public string NameInParent { get; set; }

	public QueryContext(Namespace root, ReadOptions q)
	{
		Query = q;
		Current = root;
		NameInParent = null;
	}
}
