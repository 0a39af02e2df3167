/*
 * UDP socket client using the Begin/End asynchronous pattern. Each BeginReceive or BeginSend is
 * paired with its End call. EndReceive returns the bytes and sets the remote endpoint; EndSend
 * returns the count sent.
 */
using System;
using System.Net;

namespace Communication.Client.UDP {
    public interface IUdpSocketClient:IDisposable {
        object Owner { get; set; }

        IPEndPoint LocalEndPoint { get; }

        void Connect(IPEndPoint endpoint);

        void Bind(IPEndPoint endpoint);

        void Close();

        IAsyncResult BeginReceive(Action<IAsyncResult> completion, object state);

        byte[] EndReceive(IAsyncResult ar, ref IPEndPoint remote);

        IAsyncResult BeginSend(byte[] data, int length, Action<IAsyncResult> completion, object state);

        IAsyncResult BeginSend(byte[] data, int length, EndPoint remote, Action<IAsyncResult> completion, object state);

        int EndSend(IAsyncResult ar);
    }
}
