using System;
using System.Text;
using System.Web;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Common;
using Common.Statistics;

namespace Communication.Server.HTTP.Implementation.Context
{
/// <summary>
/// Final shared layer: pipelining, keep-alive re-entry, and closing after 5xx responses.
/// </summary>
public abstract class HttpContext090Others : HttpContext071RawIO
{
    private Byte [] _headerLine = new Byte [ HeaderLineMaximumBytes ];
    private Queue<Event> _eventQueue = new Queue<Event>();
    
    /// <summary>
    /// Initialization constructor for generic HTTP transactions ...
    /// </summary>
    public HttpContext090Others()
    {
    }

    internal string ToDebugString()
    {
        StringBuilder sb = new StringBuilder();

        sb.Append ( ID );
        sb.AppendFormat ( ", {0}", State );

        return sb.ToString();
    }

    // HttpContext ...

    public override void Start() { QueueEvent( new StartEvent() ); }

    internal override void TriggerExecute() { QueueEvent(new ExecuteRunEvent()); }
    
    /// <summary>
    /// Client calls close early from any usage state ...
    /// </summary>
    public override void Close() { QueueEvent( new CloseEvent( "api-request" ) ); }

    /// <summary>
    /// Last chance cleanup handler and tracer ...
    /// </summary>
    protected override void Cleanup()
    {
        base.Cleanup();

        // report issue early ...

        Info.ReportContext( this , HttpServerClientEvent.Closed );

        // trace we have closed ...

        if ( ShowIO || ShowSummary || ShowHeaders ) Log.Debug("M4645-11: [{0,5}] closed." , ID );
    }

    // override ...

    protected override void LeaveWriteContent()
    {
        // Bytes left over after the response body are processed straight away.
        if ( AreBufferBytesPending ) QueueEvent( new ReceiveProcessEvent() );
    }

    /* ------------------------------------------------------
    On entering: 
          1.add statistics
          2.test for should-close
          3.test for protocol upgrade
          4.check buffer-bytes to detect pipelined requests
    */

    protected override void OnEnterCompleted()
    {
        // base processing ...

        base.OnEnterCompleted();

        // test service close flag ...

        if ( ShouldCloseConnection ) QueueEvent( new CloseEvent( "should-close" ) );

        // test protocol upgrade ...

        else if ( IsProtocolSwitching ) QueueEvent( new ProtocolSwitchEvent() );

        // handle  next request ...

        else if ( ! IsClosing )
        {
            // test pipelined request in buffer ...

            if ( AreBufferBytesPending )
            {
                // Buffered pipelined bytes are parsed without any new socket read, which
                // IsReadyToReceive would block anyway while the buffer holds data.
                SetState( new ReadHeader() ); // go back and try to acquire next request header ...

                QueueEvent( new ReceiveProcessEvent() ); // <-- processes the buffered bytes ...
            }
            else SetState( new KeepAlive() ); // <-- go back to keep-alive state and wait for new request ...
        }
    }

    protected override void EnterKeepAlive()
    {
        // do base processing ...

        base.EnterKeepAlive();

        // fork receive start for next HTTP request ...

        QueueEvent( new ReceiveStartEvent() ); // <-- reverts to HTTP streaming mode (Kestrel style) ...
    }

    /// <summary>
    /// State exit ...
    /// </summary>
    protected override void OnLeaveExecute()
    {
        // super called first ...

        base.OnLeaveExecute();

        // clear execute time limiting timer ...

        ClearContextTimer();
    }

    /// <summary>
    /// Checks the transaction status and sets the close-after flag in case of error ...
    /// </summary>
    protected override void OnTransactionCompleted()
    {
        // check you didn't just send a 5XX status back ...

        var status = R.StatusCode ;

        // Any status of 500 or above closes the connection after the response.
        if ( status >= 500 )
        {
			Warning ( "W2075-08: HTTP closing due status " + status + "." );

            QueueEvent( new SetCloseAfterEvent() ); // <-- only this command post-defer idle-request signal from response stream write ...
        }

        // do base processing (statistics) ...

        base.OnTransactionCompleted();
    }
}
}
