using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using Common;
using Common.Statistics;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Readers;

namespace Communication.Server.HTTP.Implementation.Context
{
/// <summary>
/// Receive handling methods.
/// </summary>
public abstract class HttpContext062Receiving : HttpContext061Sending
{
    /// <summary>
    /// One receive buffer per connection, 32 KiB to match BufferSize; a read is only issued once it
    /// has been fully drained (see IsReadyToReceive).
    /// </summary>
    private byte[] _receivebuffer = new byte[BufferSize];

    /// <summary>
    /// Total across finished requests; the current request is added from _inputbytes in
    /// OnEnterCompleted.
    /// </summary>
    private long _bytesreceived = 0L;
    private readonly HttpRequestReader _httpreader;
    private NetworkStream _basicstream;
    private Stream _activestream;
    /// <summary>
    /// _bufferbytes is the count filled by the last read and _bufferoffset is how far the reader
    /// has consumed it; both return to zero together once it is drained.
    /// </summary>
    private int _bufferbytes = 0;
    private int _bufferoffset = 0;
    /// <summary>
    /// Non-null while an asynchronous read is outstanding; CanClose stays false until it clears, so
    /// the socket is not torn down under a live read.
    /// </summary>
    private IAsyncResult _pendingread = null;
    private long _inputbytes = 0L;

    protected HttpContentReader _contentreader = null;

    public override long BytesReceived { get { return _bytesreceived; } }

    /// <summary>
    /// A pending read holds close back until ProcessReceiveComplete or ReadEnd clears it.
    /// </summary>
    protected override bool CanClose { get { return base.CanClose && _pendingread == null; } }

    public sealed override Stream IO { get { return _activestream; } }

    public sealed override long InputBytes { get { return _inputbytes; } }

    /// <summary>
    /// True when bytes from the last read are still unconsumed, which is how a pipelined next
    /// request is detected.
    /// </summary>
    public bool AreBufferBytesPending { get { return _bufferbytes > 0; } }

    public override HttpRequestReader Reader { get { return _httpreader; } }

    protected override bool IsContentReaderCompleted { get { return _contentreader == null || _contentreader.IsCompleted; } }

/// <summary>
/// Receive related initialization. The allocation of basic network stream is deferred to allow security socket attach.
/// </summary>
protected HttpContext062Receiving()
{
    // create processors and event handlers ...

    _httpreader = new HttpRequestReader();

    AddHandler<ReceiveStartEvent>(ProcessReceiveStart);
    AddHandler<ReceiveCompleteEvent>(ProcessReceiveComplete);
    AddHandler<ReceiveProcessEvent>(ProcessReceiveProcess);
}

/// <summary>
/// Starts a socket read unless the connection is flagged to close, in which case it queues a close
/// instead.
/// </summary>
private void ProcessReceiveStart ( ReceiveStartEvent e )
{
    // check we should close and finish ...

    if ( ! ShouldCloseConnection ) ReadBegin(); else QueueEvent( new CloseEvent("should-close") );
}

/// <summary>
/// Runs on an I/O thread, so it only queues an event; the actual completion is handled in the event
/// loop.
/// </summary>
private void OnReceiveCompleted ( IAsyncResult ar )
{
    QueueEvent( new ReceiveCompleteEvent( ar ) );
}

private void ProcessReceiveComplete ( ReceiveCompleteEvent e )
{
    // After shutdown the read result is dropped and only the pending marker is cleared, which lets
    // cleanup proceed.
    if ( State is IShutdown ) // <-- receive termination ...
    {
        _pendingread = null; // <-- ensures graceful close with deferred pending read ...

        QueueEvent( new CleanupCompletedEvent() ); // <-- eligible for cleanup now ...
    }
    else if ( e.AR == _pendingread )
    {
        // A completion for any other IAsyncResult is stale and gets reported instead of consumed.
        ReadEnd();
    }
    else ReportUnhandledEvent( e ) ;
}

private void ProcessReceiveProcess ( ReceiveProcessEvent e )
{
    try
    {
    // Shutdown may arrive between queueing and processing this event.
    if ( State is IShutdown ) return ; // <-- fall out now ...

    int bytes ;
    // Feeds buffered bytes to the reader until it takes none, either because the buffer is drained
    // or because the reader is waiting on a header or content boundary.
    while ( (bytes = ReadBytes()) > 0 ) // <-- reads available bytes ...
    {
        _inputbytes += bytes;

        // Once the body is complete the loop stops, so any remaining bytes stay buffered for a
        // pipelined request picked up after the response.
        if ( Reader.IsHeaderComplete ) ReadProcessHeader() ;
        else if ( Reader.IsContentReady ) { Reader.EndContent(); QueueEvent( new RequestCompleteEvent() ); break ; }
    }

    // check if we can read more without HTTP pipelining ...

        if ( Reader.IsReadPending && ! IsHiWater ) QueueEvent( new ReceiveStartEvent() );
    }
    catch ( Exception e1 ) { QueueEvent( new TerminalErrorEvent( e1 ) ); }
}

/// <summary>
/// Issues at most one asynchronous read, and only when IsReadyToReceive allows it.
/// </summary>
private void ReadBegin ( )
{
    ValidateEventProcessing(true);

    try
    {
        if ( IsReadyToReceive() )
        {
            _pendingread = IO.BeginRead( _receivebuffer , 0 , _receivebuffer.Length , OnReceiveCompleted, null ); // <-- begin async receive ...

            if ( S.EnableReceiveTimeout ) // <-- set receive timeout if wished ...
            {
                // The receive timer only covers header and content reading, never idle keep-alive.
                if ( State is ReadHeader || State is ReadContent )
                SetContextTimer( HttpContextLocal.RequestReceiveTimeout );
            }
        }
    }
    catch ( Exception error ) { QueueEvent( new TerminalErrorEvent( error ) ); }
}

private void ReadEnd()
{
    ValidateEventProcessing(true);

    try
    {
        // A zero-byte result means the peer closed its side.
        int bytes = IO.EndRead( _pendingread );

        if ( bytes == 0 )
        {
            // graceful close in idle state between requests ...

            QueueEvent( new CloseEvent("graceful") );
        }
        else
        {
            // The offset is already zero here, because a read is only started with an empty
            // buffer.
            _bufferbytes = bytes ;

            // trace success ...

            if ( ShowData )
            Log.CreateDebug().WithHeader("[{0,-30}] ----> {1} bytes [{2}]",this,_bufferbytes,Reader.DebugState)
                               .WithData(HexDump.Convert(_receivebuffer,0,Math.Min(_bufferbytes,1024),16)).Submit();

            // process result ...

            if ( State is KeepAlive ) SetState( new ReadHeader() );

            // The first bytes of a new request move the state from KeepAlive to ReadHeader.
            if ( Reader.IsReadPending ) QueueEvent( new ReceiveProcessEvent() );
        }
    }
    catch ( Exception error )
    {
        // check if running in keep-alive state, close if so ...

        if ( State is KeepAlive ) QueueEvent( new CloseEvent("keepalive-receive-error") );
        else QueueEvent( new TerminalErrorEvent(error) );
    }
    finally
    {
        // Cleared whatever the outcome, so CanClose and IsReadyToReceive can move on.
        _pendingread = null;
    }
}

/// <summary>
/// Returns the number of bytes the reader consumed; 0 means nothing is left or the reader accepted
/// nothing.
/// </summary>
private int ReadBytes ( )
{
    int read = 0 ;

    if ( _bufferoffset < _bufferbytes ) // acquisition pending ...
    {
        // feed available bytes to reader ...

        read = Reader.ReadBytes( _receivebuffer, _bufferoffset, _bufferbytes-_bufferoffset );

        // advance input buffer ...

        _bufferoffset += read ;
    }

    // reset input buffer when required ...

    if ( _bufferoffset == _bufferbytes ) _bufferoffset = _bufferbytes = 0 ;

    return read ;
}

/// <summary>
/// Applies the parsed query and headers, then picks a body reader: chunked takes precedence over
/// Content-Length, and a length of 0 or less means no body.
/// </summary>
private void ReadProcessHeader ()
{
    // process query and header ...

        Q.ProcessQuery( Reader.Query );
        
        foreach ( string line in Reader.HeaderLines ) Q.ProcessHeaderLine( line );

        TraceReadHeaders();

    // subscribe entity stream ...

    if ( Q.IsChunked ) // chunked ...
    {
        _contentreader = new ChunkedReader( Q );

        Reader.StartContent( _contentreader );

        SetState( new ReadContent() );
    }
    else if ( Q.ContentLength > 0 ) // basic ...
    {
        _contentreader = new BasicReader( Q );

        Reader.StartContent( _contentreader );

        SetState( new ReadContent() );
    }
    else // none ...
    {
        // With no body the request completes right away, without any further reads.
        Reader.EndContent();

        // nothing to read ...

        QueueEvent( new RequestCompleteEvent() );
    }
}

protected override bool IsReadyToReceive ( )
{
    // Every condition must hold: there is a stream, no read is outstanding, the state accepts
    // input, the connection is below the high-water mark, the reader wants bytes and the buffer is
    // empty.
    return IO != null && _pendingread == null && State is IShouldReceive && ! IsHiWater && Reader.IsReadPending && 0 >= _bufferbytes ;
}

protected override void AcquireIOStream()
{
    // Acquired once only; the TLS stream later wraps this stream instead of replacing the socket.
    if ( _basicstream != null ) throw new InvalidOperationException("E4084-09: basic stream was already acquired.");

    _basicstream = Client.GetStream();

    _activestream = _basicstream;
}

protected override void SwitchToIOStream(Stream securestream)
{
    // The basic stream is kept so Cleanup can still close the underlying socket.
    _activestream = securestream;
}

protected override void EnterWriteHeader()
{
    base.EnterWriteHeader();

    QueueEvent(new SendStartEvent());;
}

protected override void OnEnterCompleted()
{
    // do base default processing ...

    base.OnEnterCompleted();

    // finish reader and update statistics ...

    _httpreader.Finish();

    _bytesreceived += _inputbytes;

    _inputbytes = 0L;
}

protected override void ResetPerRequestVariables()
{
    // base ...

    base.ResetPerRequestVariables();

    // reset content reader ...

    _contentreader = null;
}

/// <summary>
/// Intercepted by deleting input end reader.
/// </summary>
protected override void Cleanup()
{
    // Order: reader first, then the network stream, while subclasses have already disposed their
    // own wrappers.
    _httpreader?.Dispose();

    _basicstream?.Close();
    _basicstream = null;

    _activestream = null;

    // do default cleanup ...

    base.Cleanup();
}
}
}
