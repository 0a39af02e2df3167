/*
 * Context that also waits on its child contexts before it counts as complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace BRIVOTEC.Network.Services.Resolver.Abstract
{
	/// <summary>
	/// Abstract subclass of ResolverContext that handles the backplane of managing child contexts.
	/// </summary>
	internal abstract class ResolverContainerContext : ResolverContext
	{
		public List<ResolverContext> Items { get; }

		protected ResolverContainerContext(ResolverContext parent) : base(parent) => Items = new List<ResolverContext>();

		public virtual void AddChildContext(ResolverContext other)
		{
			Items.Add(other);
			CheckCompleted();
		}

		protected override bool CheckCompleted()
		{
			// Complete only when this context's own work and all children are done, and with no
			// children, only the former.
			return base.CheckCompleted() && Items.All(e => e.IsCompleted);
		}

		protected override void OnContextCompleted()
		{
			base.OnContextCompleted();
			// Collects the errors of all children into one.
			Error = Items.Select(e => e.Error).OfType<Exception>().CombineToOne();
		}
	}
}
