/*
 * Opens a plain outbound TCP connection to a fixed endpoint: initialization starts an asynchronous
 * connect, and terminating closes the client before the base state handling runs.
 */
using BRIVOTEC.Network.Sockets.Abstract;
using System;
using System.Net;
using System.Net.Sockets;

namespace BRIVOTEC.Network.Sockets
{
	internal class RawOutgoingConnector :
		SocketConnector
	{
		protected IPEndPoint EP { get; }

		public override TcpClient C { get; }

		public override bool IsInbound { get => false; }

		public override object RemoteEP { get => EP; }

		public RawOutgoingConnector(INetworkAdapter adapter, IPEndPoint ep) :
			base(adapter)
		{
			EP = ep;
			C = new TcpClient();
		}

		protected override void OnInitialize()
		{
			C.BeginConnect(EP.Address!, EP.Port,
				new AsyncCallback(ConnectCompleted), null);
		}

		protected override void OnEnterTerminating()
		{
			C?.Close();

			base.OnEnterTerminating();
		}

		/// <summary>
		/// Runs on the socket callback, so it reports only by queuing a connected event or the
		/// connect error.
		/// </summary>
		private void ConnectCompleted(IAsyncResult ar)
		{
			try
			{
				C.EndConnect(ar);
				QueueEvent(new SocketConnectedEvent());
			}
			catch (Exception exception)
			{
				QueueEvent(new ErrorEvent(exception));
			}
		}
	}
}
