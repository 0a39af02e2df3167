using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Services.Resolver.Abstract;

namespace BRIVOTEC.Network.Services.Resolver.Contexts
{
	/// <summary>
	/// There's a transient context for each element in the resolver request, and this is used to track its processing
	/// from start to finish.
	/// Its parent is also holder of the overall response to the request, and this context will contribute to that response.
	/// Child contexts of this one service the discovery process.
	/// </summary>
	internal class ElementContext : ResolverContainerContext
	{
		public ServiceResolverElement Request { get; }
		public List<ServiceEndpointDescriptor> Endpoints { get; set; }
		public ServiceResolverElement Response => _response.Value;
		public bool WasModified { get; set; }
		public ServiceResolverStatusCode Status { get; set; }
		public int Hop => _hop.Value;
		private readonly Lazy<ServiceResolverElement> _response;
		private readonly Lazy<int> _hop;

		public ElementContext(ServiceResolverElement request) : base(null)
		{
			Request = request ?? throw new ArgumentNullException(nameof(request));
			// The response is built once, on first read, so any endpoints, error or status set
			// after that are not reflected in it.
			_response = new Lazy<ServiceResolverElement>(ValidateResponse);
			_hop = new Lazy<int>(ValidateHop);
		}

		public void AddResponse(ServiceResolverElement sre)
		{
			// A null or empty endpoint list compares false here, so nothing is added and Endpoints
			// stays null when no answer carried endpoints.
			if (0 < sre.Endpoints?.Count)
			{
				Endpoints ??= new List<ServiceEndpointDescriptor>();
				Endpoints.AddRange(sre.Endpoints);
			}
		}

		private ServiceResolverElement ValidateResponse()
		{
			var response = new ServiceResolverElement {
				Action = Request.Action,
				ServiceName = Request.ServiceName,
				MaximumDepth = Request.MaximumDepth,
				Endpoints = Endpoints
			};

			var err = Error;
			if (err != null) {
				// An error with a status still at Success is mapped to a code from the error's
				// type; any other status set explicitly is kept.
				if (Status == ServiceResolverStatusCode.Successful) {
					response.StatusCode = (err is ServiceNameException) ? ServiceResolverStatusCode.InvalidServiceName : ServiceResolverStatusCode.UnspecifiedError;
				} else {
					response.StatusCode = Status;
				}

				response.ErrorMessage = err.ToSummaryString();
			} else if (response.Endpoints?.Count is 0 or null && Request.Action == ServiceResolverAction.Lookup) {
				response.StatusCode = ServiceResolverStatusCode.ServiceNotFound;
			} else {
				response.StatusCode = Status;
			}

			return response;
		}

		/// <summary>
		/// Without a RequestContext parent the hop count is treated as unlimited.
		/// </summary>
		private int ValidateHop() => (Parent as RequestContext)?.Request?.Hop ?? int.MaxValue;
	}
}
