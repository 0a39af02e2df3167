/*
 * Moves frames over a stream with at most one asynchronous read and one asynchronous write
 * pending. Each completed read appends to an input buffer, frames are cut from it for
 * FrameReceive, and then the next read is queued. Sent frames collect in an output buffer that one
 * write drains as a single block. Completion callbacks only queue events, so the buffers change
 * inside the event handlers. While terminating, each completion retries entering the final state.
 */
using Common;
using Common.Stateful;
using System.IO;
using System;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;

namespace BRIVOTEC.Network.Sockets.Abstract
{
  internal abstract class StreamConnector : Connector
  {
    private IAsyncResult _readar;
    private readonly MemoryStream _inputbuffer;
    private IAsyncResult _writear;
    private readonly MemoryStream _outputbuffer;

    protected abstract Stream IO { get; }
    protected virtual bool IsIOAvailable => true;
    
    protected override bool CanEnterFinal
    {
      // The final state also waits for any pending read and write to finish.
      get { return base.CanEnterFinal && _readar == null && _writear == null; }
    }

    public StreamConnector(INetworkAdapter adapter)
      : base(adapter)
    {
      _inputbuffer = new MemoryStream();
      _outputbuffer = new MemoryStream();
      
      this.AddHandler<ReadStartEvent>(ProcessReadStart);
      this.AddHandler<ReadCompleteEvent>(ProcessReadComplete);
      this.AddHandler<WriteStartEvent>(ProcessWriteStart);
      this.AddHandler<WriteCompleteEvent>(ProcessWriteComplete);
    }

    protected override void OnEnterState(StatefulObject.StateBase snew)
    {
      base.OnEnterState(snew);
    }

    private void ProcessReadStart(ReadStartEvent e)
    {
      if(IsIOEnabled && _readar == null)
      {
        ReadStart();
        return;
      }

      // Read starts that arrive while closing or already final are dropped; in other states they
      // are reported as unhandled.
      if (State is not Closing && State is not StatefulObject.Final)
        this.ReportUnhandledEvent(e);
    }

    private void ProcessReadComplete(ReadCompleteEvent e)
    {
      ReadComplete(e);
      if(State is Terminating)
        TryEnterFinal();
    }

    private void ProcessWriteStart(WriteStartEvent e)
    {
      // The whole buffer is copied out and cleared, so frames sent during this write collect for
      // the next one.
      if(_writear == null && 0 < _outputbuffer.Length && IsIOAvailable)
      {
        var buffer = _outputbuffer.ToArray();
        _writear = WriteStart(buffer);
        _outputbuffer.SetLength(0);
      }
    }
    
    private void ProcessWriteComplete(WriteCompleteEvent e)
    {
      // Clearing the pending write lets the final-state check pass and lets a new write start for
      // frames buffered in the meantime.
      _writear = null;
      if(State is Terminating)
        TryEnterFinal();
      else if(0 < _outputbuffer.Length)
        QueueEvent(new WriteStartEvent());
    }
    
    private void ReadStart()
    {
      var buffer = null as byte[];
      try
      {
        buffer = BP.Allocate(8192, "U4036-15-stream-connector-read-[" + IO?.ToString() + "]");
        _readar = IO.BeginRead(
          buffer, 
          0, 
          buffer.Length, 
          (ar) => QueueEvent(new ReadCompleteEvent(ar)), 
          buffer);
        // Ownership of the pooled buffer passes to the pending read, so the finally block must not
        // release it; if BeginRead throws, the buffer is released there and an error event is
        // queued.
        buffer = null;
      }
      catch (Exception e) 
      { 
        this.QueueEvent(new ErrorEvent(e)); 
      }
      finally
      {
        BP.Release(buffer);
      }
    }

    private void ReadComplete(ReadCompleteEvent e)
    {
      var buffer = (e.AR.AsyncState as byte[]);
      EnsureIsProcessing();

      try
      {
        // Cleared before EndRead, so the read counts as finished even when EndRead throws.
        _readar = null;
        var count = IO.EndRead(e.AR);
        // A count of zero means the stream has ended, so the connector closes instead of reading
        // again.
        if (0 < count)
          ReadCapture(buffer, 0, count);
        else
          QueueEvent(new CloseEvent());
      }
      catch (ObjectDisposedException) { QueueEvent(new CloseEvent()); }
      catch (Exception exception) { this.QueueEvent(new ErrorEvent(exception)); }
      finally
      {
        BP.Release(buffer);
      }
    }
    
    private void ReadCapture(byte[] buffer, int offset, int count)
    {
      // load all available bytes in the input-buffer stream.
      _inputbuffer.Position = _inputbuffer.Length;
      // For example, 3 leftover bytes plus a 10-byte read give 13 bytes, which are scanned from
      // position 0 until ReadFrame returns null.
      _inputbuffer.Write(buffer, offset, count);
      _inputbuffer.Position = 0;

      // extract as many frames as possible.
      while (true)
      {
        var frame = FrameSerializer.ReadFrame(_inputbuffer);
        if (frame == null)
          break;
        
        FrameReceive(frame);
      }
      
      // move any remaining bytes in input to the left.
      TruncateLeft(_inputbuffer);
      
      // continue reading.
      this.QueueEvent(new ReadStartEvent());
    }

    private IAsyncResult WriteStart(byte[] buffer)
    {
      return IO.BeginWrite(buffer, 0, buffer.Length, WriteComplete, buffer);
    }

    private void WriteComplete(IAsyncResult ar)
    {
      try
      {
        // This runs as the stream's callback, so it only queues events and leaves the
        // pending-write state to the event handler.
        IO.EndWrite(ar);
        // The WriteCompleteEvent carries the byte count after a successful EndWrite; a failure
        // queues ErrorEvent followed by a WriteCompleteEvent with a count of zero.
        if (ar.AsyncState is byte[] buffer)
          this.QueueEvent(new WriteCompleteEvent(buffer.Length));
        else
          throw new InvalidOperationException("E3965-14: unexpected async-state [" + ar.AsyncState?.ToString() + "].");
      }
      catch (Exception e)
      {
        this.QueueEvent(new ErrorEvent(e));
        this.QueueEvent(new WriteCompleteEvent(0));
      }
    }
    
    /// <summary>
    /// A write start is queued only when no write is pending, because ProcessWriteComplete queues
    /// one for any bytes left over.
    /// </summary>
    protected override void FrameSendWork(FrameHeader frame)
    {
      // duplicate the frame payload in the output buffer stream.
      FrameSerializer.WriteFrame(frame, _outputbuffer);

      // release reference counted objects.
      FrameCleanup(frame);
      
      // initiate the sink.
      if(_writear == null)
        QueueEvent(new WriteStartEvent());
    }

    protected void TruncateLeft(MemoryStream s)
    {
      if (s.Position == s.Length)
      {
        s.SetLength(0);
        return;
      }

      if (0 < s.Position)
      {
        // Copies the unread tail to the front, so length 13 at position 8 keeps 5 bytes; at
        // position 0 the stream is left unchanged.
        var size = (int)(s.Length - s.Position);
        var buffer = new byte[size];
        s.Read(buffer, 0, size);
        s.SetLength(0);
        s.Write(buffer, 0, size);
      }
    }
    
    protected class ReadStartEvent : EventBase
    {
    }

    protected class ReadCompleteEvent : TransferEvent
    {
      public ReadCompleteEvent(IAsyncResult ar) : base(ar) {}
    }
    
    protected class WriteStartEvent : EventBase
    {
    }

    protected class WriteCompleteEvent : EventBase
    {
      public int BytesWritten { get; }
      public WriteCompleteEvent(int count)
      {
        BytesWritten = count;
      }
    }
  }
}
