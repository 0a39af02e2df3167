/*
 * A concrete HTTP client context that binds a server, its client info and the accepted TcpClient,
 * and creates a request per transaction plus a response tied to that request. On completion it
 * writes the server log record and reports the status, then releases the request and response
 * before the base completion logic chooses close, protocol switch, pipelining or keep-alive.
 * Cleanup closes the socket and disposes both objects before the base cleanup chain runs.
 */
using System.Linq;
using Common;
using Common.Statistics;
using Communication.Server.HTTP.Abstract;
using System.Net.Sockets;
using Communication.Exceptions;
using System.Web;

namespace Communication.Server.HTTP.Implementation.Context
{
/// <summary>
/// Def HTTP Client Context.
/// </summary>
public class HttpContext0Z0 : HttpContext090Others
{
    private readonly HttpServer _server;
    private readonly HttpServerClientInfo _info;

    private readonly TcpClient _client;
    
    private HttpLocalRequest _request;
    private HttpLocalResponse _response;

    /// <summary>
    /// Lightweight http client adapter initialization signaling start of transaction ...
    /// </summary>
    public HttpContext0Z0(HttpServer server,HttpServerClientInfo info,TcpClient client)
    {
        _server = server;
        _client = client;
        _info = info;

        if ( ShowHeaders ) Log.Debug("M4645-14: [{0,5}] context from {1} ...",ID,client.Client.RemoteEndPoint);
    }

    // overrides ...

    public override TcpClient Client { get { return _client; } }
    
    internal override HttpServer S { get { return _server; } }

    // server define overrides ...

    protected override HttpLocalRequest Q { get { return _request ?? throw new HttpContextTerminatedException("E3172-11: context terminated, request unavailable."); } }
    /// <summary>
    /// As with Q, access after the response has been released throws HttpContextTerminatedException
    /// instead of returning null.
    /// </summary>
    protected override HttpLocalResponse R { get { return _response ?? throw new HttpContextTerminatedException("E3172-12: context terminated, request unavailable."); } }

    public override HttpResponseBase Response { get { return _response ?? throw new HttpContextTerminatedException("E2316-19: HTTP response is unavailable in [" + State + "]."); } }

    public override HttpServerClientInfo Info { get { return _info; } }

    /// <summary>
    /// Define new http request.
    /// </summary>
    protected override void StartRequest() { _request = new HttpLocalRequest(this); }

    /// <summary>
    /// Define new response object.
    /// </summary>
    protected override void StartResponse()
    {
        // response to request object when you know it makes sense ...

        if ( _request != null ) _response = new HttpLocalResponse( _request );
    }

    /// <summary>
    /// Closes the socket first, then disposes the request and response, then runs base cleanup,
    /// which disposes the reader, streams and TLS stream.
    /// </summary>
    protected override void Cleanup()
    {
        _client?.Close();

        _request?.Dispose();
        _request = null;
        _response?.Dispose();
        _response = null;

        base.Cleanup();
    }

    /// <summary>
    /// Order matters: the log record and status are taken while the response still exists, since
    /// ReportResponseStatus dereferences _response directly. Both objects are released before base
    /// processing, so none remains between transactions.
    /// </summary>
    protected override void OnEnterCompleted()
    {
        // submit server log record ...

        _server.WriteLogRecord( this );

        // save response status ...

        ReportResponseStatus( _response.StatusCode );

        // The response is released with Cleanup here, while the Cleanup override uses Dispose.
        _response?.Cleanup();
        _response = null;

        _request?.Dispose();
        _request = null;

        base.OnEnterCompleted();
    }
}
}
