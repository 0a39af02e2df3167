/*
 * Abstract base for a channel inside an adapter, holding its send and receive channel numbers, its
 * direction, a final flag and byte counters for subclasses to update.
 */
using System;
using System.Diagnostics;
using Common;

namespace BRIVOTEC.Network.Sockets.Abstract
{
  internal abstract class LogicalChannel : IDisposable
  {
    protected IChannelContext Context { get; }
    public ushort SCN { get; }
    public ushort RCN { get; private set; }
    public bool IsOutgoing { get; }
    public bool IsFinal { get; protected set; }
    public int BufferAvailable { get; protected set; }
    public int BytesReceived { get; protected set; }

    public LogicalChannel(IChannelContext context, ushort scn, ushort rcn, bool outgoing)
    {
      SCN = scn;
      RCN = rcn;
      Context = context;
      IsOutgoing = outgoing;
    }

    public override string ToString()
    {
      return GetType().Name + "(" + Context.Adapter.ID.ToString() + ", " + SCN.ToString() + "," + RCN.ToString() + ",0x" + BytesReceived.ToString("X4") + ",0x" + BufferAvailable.ToString("X4") + "," + (IsOutgoing ? "O" : "I") + ")";
    }

    /// <summary>
    /// Calls are removed at compile time unless VERBOSE is defined where they are made.
    /// </summary>
    [Conditional("VERBOSE")]
    protected void Trace(bool condition, string message)
    {
      if (!condition)
        return;
      Log.Create(LogSeverity.highlight).WithHeader("[{0,-30}] {1}", this, message).WithStackTrace().Submit();
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Empty hook for subclasses to release resources.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }
  }
}
