using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Services.Resolver.Abstract;

namespace BRIVOTEC.Network.Services.Resolver.Contexts
{
	/// <summary>
	/// This subcontext of an ElementContext represents the task of forwarding an element's request to one of
	/// its known service adapters (for publication rather than lookup).
	/// </summary>
	internal class PublishForwardContext : ForwardContext
	{
		public NetworkAddress Destination { get; }
		public ServiceResolverElement RequestElement { get; }

		public PublishForwardContext(ElementContext parent, ServiceAdapterEntry sae) : base(parent)
		{
			Destination = sae.AdapterAddress;
			// The parent's request element is sent as is, without a clone or depth change.
			RequestElement = parent.Request;
			parent.AddChildContext(this);
		}

		protected override NetworkStatusMessage CreateRequest()
		{
			var smrq = base.CreateRequest();
			smrq.Recipient = Destination;
			return smrq.WithContent(RequestElement);
		}
	}
}
