/*
 * Stream connector backed by a TcpClient that subclasses supply. It uses the client's network
 * stream as its I/O stream and reports the socket endpoints. When a connected event arrives in the
 * Connecting state, it initializes the link and queues the first write and read.
 */
using System;
using System.Net.Sockets;

namespace BRIVOTEC.Network.Sockets.Abstract
{
  internal abstract class SocketConnector : StreamConnector
  {
    private Lazy<System.IO.Stream> _io;
    public abstract TcpClient C { get; }

    /// <summary>
    /// I/O counts as available only while a client exists and reports itself connected.
    /// </summary>
    protected override bool IsIOAvailable => C?.Connected ?? false;
    protected override System.IO.Stream IO => _io.Value;
    
    public override object LocalEP 
    {
      get 
      { 
        // Endpoint failures are logged as warnings and reported as null instead of thrown.
        try { return C?.Client?.LocalEndPoint; }
        catch (Exception e) 
        { Warning("W4049-16: socket local endpoint unavailable [" + e.GetType().Name + "]:", e); return null; }
      }
    }

    public override object RemoteEP 
    { 
      get 
      { 
        try { return C?.Client?.RemoteEndPoint; }
        catch (Exception e)
        { Warning("W4049-56: socket remote endpoint unavailable [" + e.GetType().Name + "]:", e); return null; }
      }
    }

    public SocketConnector(INetworkAdapter adapter)
      : base(adapter)
    {
      this.AddHandler<SocketConnectedEvent>(ProcessSocketConnected);
      InvalidateIO();
    }
    
    private void InvalidateIO()
    {
      // The stream is fetched from the client on first use, not at construction, so the client can
      // still be unconnected when this runs.
      _io = new Lazy<System.IO.Stream>(() => C.GetStream());
    }

    protected override void OnEnterTerminating()
    {
      C?.Close();
      base.OnEnterTerminating();
    }

    private void ProcessSocketConnected(SocketConnectedEvent e)
    {
      if (State is Connecting)
      {
        LinkStart();
        return;
      }
      this.ReportUnhandledEvent(e);
    }
    
    protected void LinkStart()
    {
      LinkInitialize();
      QueueEvent(new WriteStartEvent());
      QueueEvent(new ReadStartEvent());
    }
    
    protected class SocketConnectedEvent : EventBase
    {
    }
  }
}
