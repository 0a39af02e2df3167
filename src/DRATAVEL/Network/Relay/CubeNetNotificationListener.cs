/*
 * Turns relay notifications into events. The client node calls Trigger with the anchor keys it
 * matched for this listener, and each key is raised as its own AnchorAttachment event. Disposing
 * only raises Closed.
 */
namespace DRATAVEL.Network.Relay;

using System;
using System.Collections.Generic;

using DRATAVEL.Data;

internal class CubeNetNotificationListener: INotificationListener, IDisposable
{
	private CUBE5122ClientNode? _node;
	private CubeNetClient? _client;

	public event CubeNotificationEventHandler? AnchorAttachment;
	public event EventHandler? Closed;

	public CubeNetNotificationListener(CUBE5122ClientNode node,CubeNetClient client)
	{
		this._node = node;
		this._client = client;
	}

	public void Trigger(List<byte[]> anchors)
	{
		// With no subscribers the keys are dropped; three keys produce three separate events.
		if (this.AnchorAttachment != null)
			foreach (byte[] item in anchors)
				this.AnchorAttachment.Invoke(this,new(new NotificationIndication() {AnchorKey = item}));
	}

	public void Dispose()
	{
		// Raises Closed with null event arguments.
		this.Closed?.Invoke(this,null);
	}
}
