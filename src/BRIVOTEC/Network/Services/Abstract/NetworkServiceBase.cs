/*
 * Base for message-handling services that run inside the stateful framework. Construction
 * registers the service with the component registry, and entering the Final state unregisters it.
 * Outgoing requests are remembered by timestamp until a subclass looks them up and clears them.
 */
using System;
using System.Collections.Generic;
using Common;
using Common.Stateful;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Routing;
using BRIVOTEC.Security;

namespace BRIVOTEC.Network.Services.Abstract
{
	/// <summary>
	/// This is the base class for any software object that processes Messages.
	/// NetworkService adds support for the stateful framework, ie. the state machine that all these services follow.
	/// </summary>
	public class NetworkServiceBase : StatefulObject, INetworkNode, IDisposable
	{
		/// <summary>
		/// Keyed by request timestamp, so a second request with the same timestamp replaces the
		/// first.
		/// </summary>
		private readonly Dictionary<DateTime, Message> _pendingrequests;
		protected CubeNetACL ACL { get; }
		protected INetworkAdapter Adapter { get; }
		public virtual NetworkAddress Address => Adapter.LocalAddress;
		public int NumberOfPendingRequests => _pendingrequests.Count;

		public NetworkServiceBase(INetworkAdapter adapter)
		{
			Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
			// Uses the adapter's ACL when the adapter implements INetworkAdapterAccessControl, and
			// otherwise passes null.
			ACL = new CubeNetACL((Adapter as INetworkAdapterAccessControl)?.ACL);
			_pendingrequests = new Dictionary<DateTime, Message>();
			ComponentRegistry.Instance.Register(this);
		}

		protected virtual bool ShowUnprocessed => false;
		protected virtual bool ShowWarnings => true;
		public override string ToString() => GetType().Name + "(" + Address.NetworkName + ")";

		protected void Warning(string message, params object[] data)
		{
			Warning(ShowWarnings, message, data);
		}

		/// <summary>
		/// Being an iterator, this default logs the unprocessed warning only when the result is
		/// enumerated, and it yields no messages.
		/// </summary>
		public virtual IEnumerable<Message> Transact(Message message)
		{
			Warning(ShowUnprocessed, "W4061-20: service [" + this + "] did not process message [" + message + "].");
			yield break;
		}

		protected override void OnEnterState(StateBase snew)
		{
			base.OnEnterState(snew);

			if (State is Final) {
				ComponentRegistry.Instance.UnRegister(this);
			}
		}

		protected virtual void SendRequest(Message message)
		{
			// The request is recorded before dispatch, so a response arriving during Dispatch can
			// already find it.
			lock (_pendingrequests) {
				_pendingrequests[message.Timestamp] = message;
			}

			Adapter.Dispatch(message);
		}

		protected virtual void SendResponse(Message message)
		{
			Adapter.Dispatch(message);
		}

		/// <summary>
		/// Returns null when no request is pending for the timestamp.
		/// </summary>
		protected virtual Message GetPendingRequest(DateTime timestamp)
		{
			Message found;

			lock (_pendingrequests) {
				_pendingrequests.TryGetValue(timestamp, out found);
			}

			return found;
		}

		protected virtual void ClearPendingRequest(DateTime timestamp)
		{
			lock (_pendingrequests) {
				_pendingrequests.Remove(timestamp);
			}
		}

		protected virtual NetworkStatusMessage CreateServicePublishRequest(string servicename, bool revoke = false, BindScope scope = BindScope.Default)
		{
			var sre = NetworkMessageFactory.CreateServicePublication(Adapter, this, servicename, revoke, scope);

			// Addressed to the adapter's own address, with this service's Address as sender, which
			// subclasses may override.
			var request = new NetworkStatusMessage {
				Sender = Address,
				Recipient = Adapter.LocalAddress,
				Timestamp = UniqueTimeSource.GetUniqueTime()
			};

			request.WithContent(sre);
			return request;
		}
	}
}
