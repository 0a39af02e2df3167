namespace DRATAVEL.Network.Relay;

using BRIVOTEC.Components;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Sockets;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Serialization;
using Common;
using global::Serialization.S4450;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


/// <summary>Extended network node type for client programs reaching through relay node(s).</summary>
/// <remarks>Target network model: [Client] <--> [RelayHub] <--> [TargetHost].</remarks>
internal class CUBE5122ClientNode: AuthenticatedClient
{
	private class NetworkChangedEvent: EventBase
	{
		public NetworkChangedEvent()
		{
		}
	}

	private class ReConnectEvent: EventBase
	{
		public ReConnectEvent()
		{
		}
	}

	private class TriggerNotificationEvent: EventBase
	{
		public StreamKeySet AnchorSet {get;}

		public TriggerNotificationEvent(StreamKeySet anchorSet)
		{
			this.AnchorSet = anchorSet;
		}
	}

	private bool _reconnectscheduled;

	/// <summary>
	/// Byte-array keys are compared by content, so equal anchor keys from different arrays share
	/// one listener set.
	/// </summary>
	private readonly Dictionary<byte[],HashSet<CubeNetNotificationListener>> _alimap = new(ByteArrayComparer.Instance);


	/// <summary>Constructs the Relay Node instance.</summary>
	/// <param name="adapter">An <see cref="INetworkAdapter"/> instance that managed network node connections.</param>
	/// <param name="servicename">A <see cref="string"/> value specifying the name of service provider.</param>
	/// <param name="address">An <see cref="NetworkAddress"/> value specifying the address of major relay peer.</param>
	public CUBE5122ClientNode(INetworkAdapter adapter,string servicename,NetworkAddress? address = null): base(adapter,address)
	{
		this.ServiceName = servicename;
		this.AddHandler<NetworkChangedEvent>(this.ProcessNetworkChanged);
		this.AddHandler<TriggerNotificationEvent>(this.ProcessTriggerNotification);
		this.AddHandler<ReConnectEvent>(this.ProcessReConnect);

		this.Adapter.ConnectionChange += this.OnNetworkChange;
	}

	public override bool ShowIO => base.ShowIO || ClassTrace.IsTraceEnabled(typeof(CUBE5122ClientIOTraceFlag));
	protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(CUBE5122ClientEventsTraceFlag));

	protected override bool ShowConnect => ClassTrace.IsTraceEnabled(typeof(CUBE5122ClientVerboseTraceFlag));

	protected bool ShowNotifications => ClassTrace.IsTraceEnabled(typeof(CUBE5122ClientNotificationsTraceFlag));

	private void OnNetworkChange(object? sender,EventArgs? e)
	{
		this.QueueEvent(new NetworkChangedEvent());
	}

	/// <summary>
	/// Clearing the flag first lets a later network change schedule a new reconnect, whether or not
	/// this attempt failed.
	/// </summary>
	private void ConnectCompleted(Task task)
	{
		this._reconnectscheduled = false;
		System.Exception? error = task.Exception;

		if (error != null)
		{
			this.Warning(true,"R5166-13: connect was unsuccessful:",error);
			return;
		}

		this.Trace(this.ShowConnect,"R5166-13: connect successful.");
	}

	protected override bool OnTransmissionStatus(TransmissionStatusMessage transmissionstatus)
	{
		/** @remarks We queue an event to recover the network connection. This is necessary
				because the connection was severed and must be restored before any
				managed transactions can continue.
		*/
		this.QueueEvent(new NetworkChangedEvent());

		return base.OnTransmissionStatus(transmissionstatus);
	}

	/// <summary>Registers the given listener to trigger on revisions to given anchor keys.</summary>
	/// <param name="listener">A <see cref="NotificationListener"/>.</param>
	/// <param name="anchors">A <see cref="StreamKeySet"/> storing a set of anchor keys to watch for revisions against.</param>
	internal void RegisterNotificationListener(CubeNetNotificationListener listener,StreamKeySet anchors)
	{
		lock (this._alimap)
		{
			// A listener registered for several anchors is put in each anchor's set; the HashSet
			// keeps it once per anchor.
			foreach (byte[] item in anchors.StreamKeys)
			{
				if (!this._alimap.TryGetValue(item,out HashSet<CubeNetNotificationListener>? hashset))
				{
					hashset = new();
					this._alimap.Add(item,hashset);
				}

				hashset.Add(listener);

				this.Trace(this.ShowNotifications,"@RegisterNotificationListener");
			}
		}
	}

	private void DispatchNotifications(StreamKeySet anchorSet)
	{
		// Results are grouped per listener so each listener is triggered once with all its
		// matching keys, e.g. keys A and B both watched by L give one Trigger(L,[A,B]).
		Dictionary<CubeNetNotificationListener,List<byte[]>> map = new();

		lock (this._alimap)
		{
			foreach (byte[] key in anchorSet.StreamKeys)
			{
				if (this._alimap.TryGetValue(key,out HashSet<CubeNetNotificationListener>? set))
				{
					foreach (var listener in set)
					{
						if (!map.TryGetValue(listener,out List<byte[]>? list))
						{
							list = new();
							map.Add(listener,list);
						}

						list.Add(key);
					}
				}
			}
		}

		// Listeners are triggered outside the lock, so a listener that registers again does not
		// block on the map.
		if (0 < map.Count)
		{
			this.Trace(this.ShowNotifications,"M5182-13: dispatch " + map.Count.ToString() + " notification(s) ...");
			foreach (var kvp in map)
				kvp.Key.Trigger(kvp.Value);
		}
	}

	protected override bool OnRequestReceived(Message message)
	{
		bool wasnotification = false;

		if (message is RelayMessage request)
		{
			object? requestobject = SELRARIASerializer.Instance.DeserializeFromStream<object>(request.Body);
			this.Trace(this.ShowNotifications,"M5171-06: process incoming request [" + requestobject + "]:",ObjectDebugFormatter.ToDebugString(requestobject));

			// Only notification advice is handled here; any other relay request, and any non-relay
			// message, goes to the base handler.
			if (requestobject is NotificationAdvise na)
			{
				this.QueueEvent(new TriggerNotificationEvent(na.AnchorSet));
				wasnotification = true;
			}
			else
				this.Warning(true,"W5182-12: incoming request [" + request + "] was ignored.");
		}

		if (!wasnotification)
			wasnotification = base.OnRequestReceived(message);

		return wasnotification;
	}

	private void ProcessNetworkChanged(NetworkChangedEvent e)
	{
		// The flag folds a burst of network-change events into one reconnect scheduled by a single
		// timer.
		if (!this._reconnectscheduled)
		{
			this._reconnectscheduled = true;

			Timers.SetTimeout(this,1,() => this.QueueEvent(new ReConnectEvent()));
		}
	}

	private void ProcessReConnect(ReConnectEvent e)
	{
		// A reconnect that arrives without a pending schedule is reported as unhandled rather than
		// running a second connect.
		if (this._reconnectscheduled)
		{
			this.Trace(this.ShowConnect,"R5166-13: connect in state [" + this.State + "] ...");
			this.Connect(true).ContinueWith(this.ConnectCompleted);
		}
		else
			this.ReportUnhandledEvent(e);
	}

	private void ProcessTriggerNotification(TriggerNotificationEvent e)
	{
		this.DispatchNotifications(e.AnchorSet);
	}
}
