/*
 * Forwards a lookup to a remote resolver and merges the endpoints it returns into the parent
 * element's result.
 */
using System;
using System.Linq;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Services.Resolver.Abstract;

namespace BRIVOTEC.Network.Services.Resolver.Contexts
{
	/// <summary>
	/// This subcontext of an ElementContext is used to pursue a 'lookup' (rather than 'publish') on behalf of its parent.
	/// </summary>
	internal class LookupForwardContext : ForwardContext
	{
		public ServiceResolverElement RequestElement { get; }
		public NetworkAddress[] ResolverAddressList { get; }
		public int Index { get; private set; }

		public LookupForwardContext(ElementContext parent, ServiceResolverElement element, System.Collections.Generic.IEnumerable<NetworkAddress> radlist) : base(parent)
		{
			ResolverAddressList = radlist.ToArray();

			if (ResolverAddressList.Length == 0) {
				throw new ArgumentException("E4052-10: non-empty resolver list required.");
			}

			// Depth drops by one per forward but never below zero, so 3 becomes 2 and 0 stays 0.
			RequestElement = element.Clone();
			RequestElement.MaximumDepth = Math.Max(0, RequestElement.MaximumDepth - 1);
			// Registering with the parent keeps the parent incomplete until this forward
			// completes.
			parent.AddChildContext(this);
		}

		public override void ApplyResponse(NetworkStatusMessage response)
		{
			// Endpoints are merged before base.ApplyResponse marks this complete, so the parent
			// sees them when it completes.
			if (response.Contents != null && Parent is ElementContext ectx) {
				foreach (var srel in response.Contents.OfType<ServiceResolverElement>()) {
					ectx.AddResponse(srel);
				}
			}

			base.ApplyResponse(response);
		}

		protected override NetworkStatusMessage CreateRequest()
		{
			var smrq = base.CreateRequest();
			// Sends to the resolver at Index in the list.
			smrq.Recipient = ResolverAddressList[Index];
			return smrq.WithContent(RequestElement);
		}
	}
}
