/*
 * Wraps one namespace entry as a node: the IO it lives in, its radical and its path from the root;
 * NullNode is one shared placeholder for an absent entry.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using Common;
using System;
using System.Linq;

namespace DORLERIA.Namespaces;

class NamespaceNode : INamespaceNode
{
	private readonly INamespaceIO _io;
	private readonly ChangeRadical _r;
	private readonly string[] _path; // relative to namespace root.

	public static INamespaceNode NullNode => _instance;

	public bool IsNull => false;
	public INamespaceIO N => _io;
	public ChangeRadical R => _r;
	public string[] Path => _path;

	public NamespaceNode(INamespaceIO io)
	{
		_io = io ?? throw new ArgumentNullException();
		_path = new string[0];
		// A root node takes its radical from the stats of the empty path.
		_r = _io.GetStats(new string[0]).R;
	}

	public NamespaceNode(INamespaceNode container, Change c)
	{
		_io = container.N ?? throw new ArgumentNullException();
		// A child's path is the container's path plus the change's name, so [a,b] with c gives
		// [a,b,c].
		_path = container.Path.Concat(new[] { c.Name }).ToArray();	
		_r = c.R;
	}
	
	// diagnostic...
	public override string ToString() { return $"{GetType().Name}({PathBuilder.CombineURL(N.GetURI(),Path.ToPath(),false)})"; }

	// provide a way to create a singleton...
	private static readonly NullNamespaceNode _instance = new NullNamespaceNode();
}
