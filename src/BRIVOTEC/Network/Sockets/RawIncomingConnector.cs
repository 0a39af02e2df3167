/*
 * Wraps an already accepted TcpClient as an inbound connector with no handshake: initialization
 * queues a connected event at once, and terminating closes the client before the base state
 * handling runs.
 */
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Sockets.Abstract;
using System.Net.Sockets;

namespace BRIVOTEC.Network.Sockets
{
	internal class RawIncomingConnector :
		SocketConnector
	{
		public override TcpClient C { get; }

		public override bool IsInbound
			=> true;

		public override object RemoteEP { get; }

		public RawIncomingConnector(INetworkAdapter adapter, TcpClient c) :
			base(adapter)
		{
			RemoteEP = c.Client.RemoteEndPoint;
			C = c;
		}

		protected override void OnInitialize()
		{
			QueueEvent(new SocketConnectedEvent());
		}

		protected override void OnEnterTerminating()
		{
			C?.Close();

			base.OnEnterTerminating();
		}
	}
}
