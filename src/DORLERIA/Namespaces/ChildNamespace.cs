/*
 * A namespace made from a parent's entry that refuses every content transfer by throwing.
 */
using System;

namespace DORLERIA.Namespaces
{
	using Changes;

	/// <summary>
	/// Implements child namespace logic.
	/// </summary>
	//
	internal sealed class ChildNamespace : Namespace
	{
		/// <summary>
		/// The base constructor reads entry.Parent.Root, so the entry needs a parent.
		/// </summary>
		public ChildNamespace(NamespaceEntry entry) : base(entry)
		{}


		protected override void Transfer(StreamContentTransfer transfer)
		{
			throw new InvalidOperationException("E2123-03: cannot transfer content into a child namespace.");
		}
	}
}
