/*
 * Holds the element contexts of one resolver request and builds its response once all of them
 * complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Routing;
using BRIVOTEC.Network.Services.Resolver.Abstract;
using BRIVOTEC.Security;

namespace BRIVOTEC.Network.Services.Resolver.Contexts
{
	/// <summary>
	/// This context encapsulates the entire task of servicing a service-resolver request, and it spits out the response
	/// when it's finished.
	/// Its children are ElementContext objs.
	/// </summary>
	internal class RequestContext : ResolverContainerContext
	{
		public IEnumerable<ElementContext> Elements => Items.OfType<ElementContext>();
		public bool HasElements => 0 < Items.Count;
		public NetworkStatusMessage Request { get; }
		public NetworkStatusMessage Response => _response.Value;
		private readonly Lazy<NetworkStatusMessage> _response;

		public RequestContext(NetworkStatusMessage request, IEnumerable<ElementContext> elements) : base(null)
		{
			Request = request;
			// Own work is marked done up front, so completion depends only on the elements.
			IsContextCompleted = true;
			// WithParent makes each element report its completion to this context.
			Items.AddRange(elements.Select(e => e.WithParent(this)));
			// PublicationOnly does not cache the exception thrown before completion, so reading
			// Response later can still succeed.
			_response = new Lazy<NetworkStatusMessage>(ValidateResponse, System.Threading.LazyThreadSafetyMode.PublicationOnly);
		}

		/// <summary>
		/// Children are fixed at construction.
		/// </summary>
		public override void AddChildContext(ResolverContext other) => throw new InvalidOperationException();

		private NetworkStatusMessage ValidateResponse()
		{
			if (!IsCompleted) {
				throw new InvalidOperationException("E4045-17: request context is not completed.");
			}

			// Sender and recipient are swapped and RequestTimestamp links back to the request.
			// Contents hold one response element per element context, in order.
			return new NetworkStatusMessage {
				Sender = Request.Recipient,
				Recipient = Request.Sender,
				Timestamp = TimestampFactory.GetNextTimestamp(),
				RequestTimestamp = Request.Timestamp,
				Contents = Elements.Select(e => e.Response).Cast<object>().ToList()
			};
		}
	}
}
