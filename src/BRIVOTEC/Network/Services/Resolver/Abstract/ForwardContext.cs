using System;
using System.Linq;
using Common;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;

namespace BRIVOTEC.Network.Services.Resolver.Abstract
{
	/// <summary>
	/// This abstract context transacts a forwarding of a request from the local ServiceResolver to a remote CUBEnet-reachable
	/// endpoint - either a service resolver, or a service adapter.
	/// Eventually it either gets a response from that remote endpoint, or it times out.
	/// </summary>
	internal abstract class ForwardContext : ResolverContext
	{
		private Lazy<NetworkStatusMessage> _request;
		public NetworkStatusMessage RequestMessage => _request.Value;
		/// <summary>
		/// The key pairs the sender with the request timestamp ticks; reading it builds the request
		/// message on first use.
		/// </summary>
		public string TransactionKey => RequestMessage.Sender + ":" + RequestMessage.Timestamp.Ticks;

		public ForwardContext(ResolverContext parent) : base(parent)
		{
			InvalidateRequest();
		}

		/// <summary>
		/// CreateRequest is virtual and is called lazily, so subclass fields set in constructors
		/// are in place by the time it runs.
		/// </summary>
		private void InvalidateRequest() => _request = new Lazy<NetworkStatusMessage>(CreateRequest);

		/// <summary>
		/// The base implementation takes care of the CUBEnet envelope, but subclasses provide the payload.
		/// </summary>
		protected virtual NetworkStatusMessage CreateRequest() => new NetworkStatusMessage { Timestamp = UniqueTimeSource.GetUniqueTime() };

		public virtual void ApplyResponse(NetworkStatusMessage response)
		{
			Exception err = null;

			try {
				// A missing element or a non-success status is caught here and only logged; the
				// context still completes without an error.
				var srel = response.Contents.OfType<ServiceResolverElement>().FirstOrDefault();

				if (srel == null) {
					throw new ApplicationException("E5098-01: service resolver element missing.");
				}

				if (srel.StatusCode != ServiceResolverStatusCode.Successful) {
					throw new ApplicationException("E5098-02: service resolver action not successful (" + srel.StatusCode + ").");
				}
			} catch (Exception ex) {
				err = ex;
			} finally {
				if (Verbose || err != null) {
					// Failures are always logged; successes only when Verbose is set.
					Log.Create(err == null ? LogSeverity.debug : LogSeverity.error).WithHeader("[" + ToString().PadRight(30) + "] R4034-11: service-resolver forwarding response " + (err == null ? "successful" : "failed") + ":").WithFormattedData(response).Submit();
				}
			}

			SetComplete();
		}

		/// <summary>
		/// Only the first error is kept, and only if the context was not already marked done.
		/// </summary>
		public void SetFailed(Exception error) => SetComplete(error);
	}
}
