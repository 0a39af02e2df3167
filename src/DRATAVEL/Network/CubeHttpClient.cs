using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using Common;
using Common.Stateful;
using DRATAVEL.Configuration;
using DRATAVEL.Exceptions;
using DRATAVEL.Serialization;
using Security.Context;
using DRATAVEL.Factory;
using Serialization.S4450;
using System.Reflection;
using DRATAVEL.Data;
using System.Threading;
using DRATAVEL.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Common.X509;
using Security.OAuth;
using System.Threading.Tasks;
using DRATAVEL.Security;
using Communication.Client.WebSocket;
using Common.Statistics;


namespace DRATAVEL.Network;

/// <summary>
/// CUBE transaction interface to a host using HTTP.
/// </summary>
public class CubeHttpClient : StatefulObject, IBRIRORIOClient, ICubeHttpClient
{
    /// <summary>
    /// Create a web-client.
    /// </summary>
    public CubeHttpClient()
    {
        // Interlocked gives each instance a distinct id even when clients are created at the same
        // time on several threads.
        _id = Interlocked.Increment(ref _idseed);
        _waiters = new WaitableEventQueue<AllocateRequestEvent>();
        _connectwaiters = new WaitableEventQueue<ConnectWaitEvent>();
        _active = new HashSet<HttpWebRequest>();
        _location = new Lazy<Uri>(ValidateLocation);
        _security = new Lazy<ISecurityContext>(ValidateSecurity);
        _clientcertificates = new Lazy<X509Certificate2Collection>(ValidateClientCertificates);
        AddHandler<AllocateRequestEvent>(ProcessAllocateRequest);
        AddHandler<ReleaseRequestEvent>(ProcessReleaseRequest);
        AddHandler<ConnectStatusEvent>(ProcessConnectStatus);
        AddHandler<ConnectWaitEvent>(ProcessConnectWait);
    }

    /// <summary>
    /// Activate show-events on dispatch to make inbound connections visible.
    /// </summary>
    protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DRATAVELClientEventsTraceFlag));

    /// <summary>
    /// Activate to make host I/O visible for debugging.
    /// </summary>
    protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(DRATAVELClientIOTraceFlag));

    /// <summary>
    /// Activate to make host stream visible for debugging.
    /// </summary>
    protected virtual bool ShowStreams => ClassTrace.IsTraceEnabled(typeof(DRATAVELClientStreamsTraceFlag));

    /// <summary>
    /// Verbose trace-flag.
    /// </summary>
    protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DRATAVELVerboseTraceFlag));

    /// <summary>
    /// Show connect trace-flag.
    /// </summary>
    protected bool ShowConnect => Verbose || ClassTrace.IsTraceEnabled(typeof(DRATAVELConnectTraceFlag));

    /// <summary>
    /// Show warnings trace-flag.
    /// </summary>
    protected bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(DRATAVELWarningsTraceFlag));

    /// <summary>
    /// Show validation trace-flag.
    /// </summary>
    protected bool ShowValidation => Verbose;



    /// <summary>
    /// Assign a location to the client.
    /// </summary>
    /// <exception cref="InvalidOperationException">The value could not be changed
    /// since the client was already configured to a specific location.</exception>
    public string Location
    {
        set
        {
            // Once the location has been validated by its first use, it is fixed, because the Lazy
            // keeps the first Uri it parsed.
            if (!_location.IsValueCreated)
            {
                _givenlocation = value;
            }
            else
            {
                throw new InvalidOperationException("E4910-08: location can not be modified.");
            }
        }
        get => _givenlocation;
    }

    /// <summary>
    /// Assign a credential to the client, overriding any previous setting.
    /// </summary>
    /// <exception cref="InvalidOperationException">The value could not be changed
    /// since the client was already configured to a credential.</exception>
    public object Credential
    {
        set
        {
            // The credential is fixed once the security context has been evaluated for the first
            // time.
            if (!_security.IsValueCreated)
            {
                _givencredential = value;
            }
            else
            {
                throw new InvalidOperationException("E4911-08: credential was already evaluated.");
            }
        }
        get => _givencredential;
    }

    /// <summary>
    /// The user-name mated to the credential object, or a default value
    /// if the credential is not matable to a user-name.
    /// </summary>
    public string UserName => Security?.UserName;

    /// <summary>
    /// True to use web-socket as transport, false to use plain HTTP.
    /// </summary>
    public bool UseWebSocket { set; get; }

    /// <summary>
    /// Assigned client certificate(s), or null if client certificates
    /// are not assigned.
    /// </summary>
    public X509Certificate2Collection ClientCertificates => _clientcertificates.Value;

    /// <summary>
    /// A timeout value on connect attempts.
    /// </summary>
    TimeSpan ConnectTimeout => TimeSpan.FromSeconds(8);

    /// <summary>
    /// Maximum number of parallel API access requests.
    /// </summary>
    protected int NumberOfParallelRequests => 1;

    /// <summary>
    /// Maximum number of parallel API access web-sockets.
    /// </summary>
    protected int NumberOfParallelWebSockets => 1;

    /// <summary>
    /// True if the client was disposed.
    /// </summary>
    private bool WasDisposed { set; get; }

    /// <summary>
    /// Get the security context instance.
    /// </summary>
    private ISecurityContext Security => _security.Value;

    /// <summary>
    /// Access-code currently in use, or null if not in use.
    /// </summary>
    protected Task<string> AccessToken => GetAccessToken();

    /// <summary>
    /// The access tokens of this client, as its requests use them.
    /// </summary>
    public IAccessTokenFactory TokenFactory => new AccessTokenSource(GetAccessToken);

    /// <summary>
    /// Version of the interface we expect to use.
    /// </summary>
    private static string InterfaceVersion => DRATAVEL_InterfaceTypeSet.InterfaceVersion;

    /// <summary>
    /// Location URI of the host that the client points to.
    /// </summary>
    private Uri LocationURI => _location.Value;

    /// <summary>
    /// Name of location for debug purposes.
    /// </summary>
    private string LocationDebugName => $"{LocationURI.Host}:{LocationURI.Port}";

    /// <summary>
    /// True if the connection should use an access-token, false if the connection
    /// should not (or could not) use an access-token.
    /// </summary>
    protected bool UseAccessToken => ShouldUseAccessToken();

    /// <summary>
    /// Serializer to use.
    /// </summary>
    private ICUBEBinarySerializer Serializer => DRATAVELFactory.GetSerializer();

    /// <summary>
    /// Web-socket pool.
    /// </summary>
    private WebSocketPool WSPOOL => WebSocketPool.Instance;

    /// <summary>
    /// Debug name of the client.
    /// </summary>
    public override string ToString() => $"{GetType().Name}({_id})";

    /// <summary>
    /// Verify that the given condition is true.
    /// </summary>
    /// <param name="condition">Condition required for true.</param>
    /// <param name="message">Optional message to show on test fail.</param>
    /// <exception cref="ApplicationException">The condition was false.</exception>
    private void Check(bool condition, string? message = null)
    {
        if (!condition)
        {
            throw new ApplicationException(message ?? "E4267-02: CUBE client check failed.");
        }
    }



    /// <summary>
    /// Client debug mechanism.
    /// </summary>
    /// <param name="message">The message occasioning the output.</param>
    /// <param name="pdu">The internal-PDU exchanged.</param>
    [System.Diagnostics.Conditional("DEBUG")]
    protected void TraceIO(string message, object pdu)
    {
        Trace(ShowIO, message, ObjectDebugFormatter.ToDebugString(pdu));
    }

    /// <summary>
    /// Communicate the conclusion of processing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Validate the location before use.
    /// </summary>
    /// <exception cref="ArgumentException">Missing or faulty location argument.</exception>
    private Uri ValidateLocation()
    {
        // Validation runs on first use of the location, not when it is set, so a bad location
        // shows up as an error on the first call.
        if (_givenlocation == null)
        {
            throw new ArgumentException("E4910-09: location was not specified.");
        }
        if (!Uri.TryCreate(_givenlocation, UriKind.Absolute, out Uri? uri))
        {
            throw new ArgumentException("E4910-10: location argument was not accepted.");
        }
        return uri;
    }

    /// <summary>
    /// Validate the credential value before use.
    /// </summary>
    /// <exception cref="ArgumentException">Missing or unrecognized credential argument.</exception>
    private ISecurityContext? ValidateSecurity()
    {
        ISecurityContext? result;
        // Only an ISecurityContext or null is accepted. Null means no credential, which leads to
        // anonymous access.
        switch (_givencredential)
        {
            case ISecurityContext ic:
                result = ic;
                break;
            case null:
                result = null;
                break;
            default:
                throw new ArgumentException($"E4911-10: credential [{_givencredential?.ToString()}] was not supported.");
        }
        if (result != null)
        {
            Trace(ShowValidation, $"M4911-13: using credential [{(result)}]");
        }
        return result;
    }

    /// <summary>
    /// Extract the client certificate for this connection from the credential.
    /// </summary>
    /// <returns>Extracted client certificate, or null if none exists.</returns>
    private X509Certificate2Collection? ValidateClientCertificates()
    {
        X509Certificate2Collection? result;
        if (Security == null)
        {
            result = null;
        }
        else
        {
            try
            {
                // A context without certificate support gives null, and the client carries on
                // without client certificates.
                result = (X509Certificate2Collection?)Security.GetCertificate("x509");
            }
            catch (NotSupportedException e)
            {
                Warning(Verbose, $"W4911-14: credential [{Security?.ToString()}] does not support certificates:", e);
                result = null;
            }
        }
        return result;
    }



    /// <summary>
    /// Translate a generalized exception into a CUBE exception.
    /// </summary>
    private Exception TranslateException(Exception error, string method)
    {
        //
        // Translate a generalized error into a more specific error
        // for the CUBE client.
        //
        Exception result;
        Exception? detail = null;
        // Only protocol errors with an HTTP response are mapped by status: 403 to an access error,
        // 404 to file-not-found, anything else to a client error with the parsed server text.
        // Errors that are not WebExceptions are passed through as they are.
        if (error is WebException we)
        {
            if (we.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse? hwr = we.Response as HttpWebResponse;
                if (hwr != null)
                {
                    HttpStatusCode status = hwr.StatusCode;
                    string? text = TryReadResponseText(hwr);
                    if (text != null)
                    {
                        // The response body is read once here. A body that cannot be read only
                        // drops the detail and does not cause a failure.
                        detail = detail.ParseSummaryErrorMessage(text, typeof(CubeServerException));
                    }
                    switch (status)
                    {
                        default:
                            result = new CubeClientException(
                                $"E5137-01: CUBE method {method} on {LocationDebugName.Quote()} failed ({status}):",
                                detail);
                            break;
                        case HttpStatusCode.Forbidden:
                            result = new CubeAccessException(
                                $"E5026-05: CUBE method {method} on {LocationDebugName.Quote()} access denied.",
                                detail);
                            break;
                        case HttpStatusCode.NotFound:
                            result = new FileNotFoundException(
                                $"E4363-09: CUBE method {method} on {LocationDebugName.Quote()} requested item not found.",
                                detail);
                            break;
                    }
                }
                else
                {
                    result = new CubeClientException(
                        $"E4545-01: CUBE method {method} on {LocationDebugName.Quote()} failed.",
                        error);
                }
            }
            else
            {
                result = new CubeClientException(
                    $"E4545-01: CUBE method {method} on {LocationDebugName.Quote()} failed.",
                    error);
            }
        }
        else
        {
            result = error;
        }
        return result;
    }

    /// <summary>
    /// Check response text, for debugging.
    /// </summary>
    private string? TryReadResponseText(HttpWebResponse response)
    {
        string? result = null;
        try
        {
            using (Stream inputstream = response.GetResponseStream())
            {
                // The reader is not disposed separately. Disposing the response stream through the
                // using block is enough here.
                result = new StreamReader(inputstream).ReadToEnd();
            }
        }
        catch (Exception e)
        {
            Warning(false, $"W5026-12: unable to extract response-text.", e);
            result = null;
        }
        return result;
    }



    /// <summary>
    /// Client attach operation.
    /// </summary>
    /// <param name="anchorkey">DigestAny-20 key for the new anchor.</param>
    /// <param name="parameters">Zero or more attach parameters.</param>
    /// <exception cref="ArgumentException">Bad argument values.</exception>
    public async Task<AttachResponse> Attach(byte[] anchorkey, params AttachParameters[] parameters)
    {
        //
        // Assemble the request.
        //
        AttachRequest request = new AttachRequest
        {
            AnchorKey = anchorkey,
            Parameters = parameters.ToList(),
        };
        //
        // Conduct the transaction.
        //
        AttachResponse response =
            await TransactAPI<AttachRequest, AttachResponse>("ATTACH", request);
        //
        // Examine results and throw exceptions where appropriate.
        //
        List<Exception> exceptions =
            response.Results
            .Where(r => r.Disposition == AttachDisposition.Failed)
            .Select(ConvertToException)
            .ToList();
        // All failed attach results are combined into one exception. The response is returned only
        // when none failed.
        if (exceptions.Any())
        {
            throw exceptions.CombineToOne();
        }
        return response;
    }

    /// <summary>
    /// Retrieve a content-stream (or part thereof) from the host.
    /// </summary>
    /// <param name="streamkey">DigestAny-20 key of the stream to retrieve.</param>
    /// <param name="parameter">Optional retrieval parameter, depends on the
    /// implementing class type.</param>
    /// <returns>Retrieved stream.</returns>
    public async Task<Stream> Get(byte[] streamkey, object? parameter = null)
    {
        HttpWebRequest? request = null;
        NameValueCollection qparams = new NameValueCollection();
        PerformanceEvent perfe = new PerformanceEvent("CUBE.Client.HTTP.GET");
        try
        {
            qparams.Add("d", streamkey.ToBase32());
            request = await CreateRequest("GET", qparams);
            // The response stream is handed to the caller, who owns and must dispose it. Only the
            // request slot is released here.
            Stream result =
                ((HttpWebResponse)await request.GetResponseAsync()).GetResponseStream();
            if (ShowStreams)
            {
                Log.Create(LogSeverity.pimp)
                    .WithHeader($"M5052-05: GET {streamkey.To20String()} OK")
                    .Submit();
            }
            return result;
        }
        catch (Exception error)
        {
            throw TranslateException(error, "GET").PreserveStackTrace();
        }
        finally
        {
            ReleaseRequest(request);
            perfe.Dispose();
        }
    }

    /// <summary>
    /// Check if a particular data-stream exists in the repository.
    /// </summary>
    /// <param name="streamkey">DigestAny-20 key identifying the node to query.</param>
    /// <param name="parameter">Optional check parameter, depends on the
    /// implementing class type.</param>
    /// <returns>True if the node exists, false otherwise.</returns>
    public async Task<bool> Head(byte[] streamkey, object? parameter = null)
    {
        bool result = true;
        HttpWebRequest? request = null;
        HttpWebResponse? hwresponse;
        NameValueCollection qparams = new NameValueCollection();
        try
        {
            qparams.Add("d", streamkey.ToBase32());
            request = await CreateRequest("HEAD", qparams);
            try
            {
                hwresponse = (HttpWebResponse)await request.GetResponseAsync();
            }
            catch (WebException e)
            {
                // For HEAD, error statuses come back as a WebException that carries the response.
                // It is taken out so that 404 can be reported as false and does not become an
                // error.
                if (e.Response is HttpWebResponse response)
                {
                    hwresponse = response;
                }
                else
                {
                    throw e.PreserveStackTrace();
                }
            }
            // Only 200 and 404 are accepted. Any other status becomes an error, and the result is
            // never left at its initial value of true.
            switch (hwresponse.StatusCode)
            {
                case HttpStatusCode.OK:
                    result = true;
                    break;
                case HttpStatusCode.NotFound:
                    result = false;
                    break;
                default:
                    throw new ApplicationException(
                        $"E4292-22: status code {hwresponse.StatusCode} was unexpected.");
            }
        }
        catch (Exception e)
        {
            throw TranslateException(e, "HEAD").PreserveStackTrace();
        }
        finally
        {
            ReleaseRequest(request);
        }
        return result;
    }

    /// <summary>
    /// Check a set of keys to see which ones are supported on this host.
    /// </summary>
    /// <param name="argument">StreamKeyset to check.</param>
    /// <returns>Response containing an appropriate subset of the request.</returns>
    public async Task<StreamKeySet> Head(StreamKeySet argument)
    {
        HttpWebRequest? request = null;
        try
        {
            request = await CreateRequest("POST", queryparams: null, urisuffix: "HEAD");
            request.ContentType = "x-application/cube4296";
            using (Stream requeststream = request.GetRequestStream())
            {
                StreamKeySetSerializer.Serialize(argument, requeststream);
            }
            HttpWebResponse hwresponse;
            try
            {
                hwresponse = (HttpWebResponse)await request.GetResponseAsync();
            }
            catch (WebException e)
            {
                if (e.Response is HttpWebResponse response)
                {
                    hwresponse = response;
                }
                else
                {
                    throw e.PreserveStackTrace();
                }
            }
            if (hwresponse.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException(
                    $"E4292-22: CUBE status code {hwresponse.StatusCode} was unexpected.");
            }
            using (Stream responsestream = hwresponse.GetResponseStream())
            {
                // int.MaxValue is passed to Deserialize.
                return StreamKeySetSerializer.Deserialize(responsestream, int.MaxValue);
            }
        }
        catch (Exception e)
        {
            throw TranslateException(e, "HEAD").PreserveStackTrace();
        }
        finally
        {
            ReleaseRequest(request);
        }
    }
    /// <summary>
    /// Determine if a set of keys are supported on this host.
    /// </summary>
    /// <param name="keys">Sequence of CUBE keys.</param>
    /// <returns>Sequence of Yes/No values.</returns>
    public async Task<IEnumerable<byte[]>> Head(IEnumerable<byte[]> keys)
    {
        StreamKeySet request = new StreamKeySet();
        request.StreamKeys = keys.ToList();
        // The host's response replaces the request, so the keys returned are the subset the host
        // reports, not the input list.
        request = await Head(request);
        return request.StreamKeys;
    }

    /// <summary>
    /// Retrieve the anchor manifest associated with a given anchor.
    /// </summary>
    /// <param name="request">Parameterization of the action.</param>
    /// <returns>Manifest corresponding to the key, or null if the key
    /// was not found.</returns>
    public async Task<ManifestResponse> Manifest(ManifestRequest request)
    {
        return await TransactAPI<ManifestRequest, ManifestResponse>("MANIFEST", request);
    }

    /// <summary>
    /// Query the host for information about anchors.
    /// </summary>
    /// <param name="request">Content and parameterization of the query.</param>
    /// <returns>Query results.</returns>
    public async Task<QueryResponse> Query(QueryRequest request)
    {
        return await TransactAPI<QueryRequest, QueryResponse>("QUERY", request);
    }

    /// <summary>
    /// Report a submitted content-stream given by its digestany key.
    /// </summary>
    /// <param name="source">Source content to send.</param>
    /// <param name="parameter">Optional parameterization block.</param>
    /// <returns>DigestAny-20 key for the new stream.</returns>
    public async Task<byte[]> Put(Stream source, PutParameters? parameter = null)
    {
        HttpWebRequest? request = null;
        PerformanceEvent perfe = new PerformanceEvent("CUBE.Client.HTTP.PUT");
        try
        {
            request = await CreateRequest("POST", null, "PUT");
            IEnumerable<RetentionParameters>? retlist = parameter?.Retention;
            if (retlist != null)
            {
                // The retention policy names are sent as one separated list in a single header.
                request
                    .Headers
                    .Add("X-CUBE-4365-05-RetentionPolicy",
                        retlist.Select(e => e.PolicyName).ToSeparatorList());
            }
            byte[] sdigest;
            // The body is hashed while it is sent. The host's returned SHA256 header must match,
            // or the upload is rejected as corrupt.
            using (Stream requeststream = await request.GetRequestStreamAsync())
            using (global::Security.Streams.SHA256DigestWriteStream digeststream =
                new global::Security.Streams.SHA256DigestWriteStream(requeststream))
            {
                await source.CopyToAsync(digeststream);
                sdigest = digeststream.GetDigest();
            }
            string? rdigest;
            using (HttpWebResponse putresponse = (HttpWebResponse)await request.GetResponseAsync())
            {
                rdigest = putresponse.GetResponseHeader("X4263-15_SHA256");
            }
            // A missing or undecodable digest header also fails, so an upload is only accepted
            // when the host has confirmed the digest.
            if (rdigest != null && Base32Encoding.TryGetBytes(rdigest, out byte[]? rdbytes))
            {
                if (ByteArrayComparer.CompareS(sdigest, rdbytes) != 0)
                {
                    throw new CubeClientException(
                        $"E4263-17: CUBE client PUT transfer digest mismatch.");
                }
            }
            else
            {
                throw new CubeClientException(
                    $"E4263-16: CUBE client unable to extract digest from PUT response.");
            }
            if (ShowStreams)
            {
                Log.Create(LogSeverity.highlight)
                    .WithHeader($"M5052-05: PUT {rdbytes.To20String()} OK")
                    .Submit();
            }
            return rdbytes;
        }
        catch (Exception error)
        {
            throw TranslateException(error, "PUT").PreserveStackTrace();
        }
        finally
        {
            ReleaseRequest(request);
            perfe.Dispose();
        }
    }

    /// <summary>
    /// Apply retention actions to specific anchors.
    /// </summary>
    /// <param name="request">Request actions.</param>
    /// <returns>Request outcomes.</returns>
    public async Task<RetentionResponse> Retain(RetentionRequest request)
    {
        return await TransactAPI<RetentionRequest, RetentionResponse>(
            "RETAIN", request);
    }

    /// <summary>
    /// Create a status-query target.
    /// </summary>
    /// <param name="request">Parameterization of the method.</param>
    /// <returns>Queryable status target.</returns>
    public async Task<StatusResponse> Status(StatusRequest? request = null)
    {
        request = request ?? new StatusRequest();
        return await TransactAPI<StatusRequest, StatusResponse>("STATUS", request);
    }

    /// <summary>
    /// Subscribe for notification of CUBE events.
    /// </summary>
    /// <param name="request">Subscription content, or null to make a blank request.</param>
    /// <returns>CUBE notification subscription.</returns>
    public async Task<SubscribeResponse> Subscribe(SubscribeRequest? request = null)
    {
        //
        // Assemble the official outbound request.
        //
        request = request ?? new SubscribeRequest();
        //
        // Conduct the transaction.
        //
        SubscribeResponse response =
            await TransactAPI<SubscribeRequest, SubscribeResponse>("SUBSCRIBE", request);
        //
        // Return results to caller.
        //
        return response;
    }

    /// <summary>
    /// Pull work from the host.
    /// </summary>
    /// <param name="parameters">Operation contents.</param>
    /// <returns>Operation result.</returns>

    public async Task<PullResult> Pull(PullParameters parameters)
    {
        return await TransactAPI<PullParameters, PullResult>("PULL", parameters);
    }

    /// <summary>
    /// Push an anchor and its associated content to the host.
    /// </summary>
    /// <param name="request">Push contents.</param>
    /// <returns>Operation result.</returns>
    public async Task<PushResult> Push(PushRequest request)
    {
        return await TransactAPI<PushRequest, PushResult>("PUSH", request);
    }

    /// <summary>
    /// Control operations are served over CUBE.NET only; the HTTP host has no CONTROL method.
    /// </summary>
    public Task<ControlResponse> Control(ControlRequest request)
    {
        return Task.FromException<ControlResponse>(
            new NotSupportedException($"E5155-11: CUBE method CONTROL was not supported on {Location.Quote()}."));
    }

    /// <summary>
    /// Conduct an API transaction.
    /// </summary>
    /// <typeparam name="Q">Request type.</typeparam>
    /// <typeparam name="R">Response type.</typeparam>
    /// <param name="method">API method name.</param>
    /// <param name="input">Request object.</param>
    /// <returns>Response object.</returns>
    private async Task<R> TransactAPI<Q, R>(string method, Q input)
    {
        // Transactions must not start on the state-machine dispatch thread, because waiting for
        // the connection needs that dispatch to run.
        Check(!IsProcessing);
        string prefix = $"CUBE.Client.{(UseWebSocket ? "WS" : "HTTP")}.{method}";
        using (PerformanceEvent perfe = new PerformanceEvent(prefix))
        {
            try
            {
                // Every API call first waits until the client is Running. This starts the first
                // connect and gives the stored error while the client is failed.
                await ConnectionWait();
                if (!UseWebSocket)
                {
                    return await TransactAPI_HTTP<Q, R>(method, input);
                }
                return await TransactAPI_WS<Q, R>(method, input);
            }
            catch (Exception e)
            {
                // The exception type name is added as a performance key, so failures are counted
                // by type before they are wrapped.
                perfe.AddEventKey($"{prefix}.{e.GetType().Name}");
                throw new CubeTransactionException(
                    $"E5155-10: CUBE method {method} transaction failed.", e);
            }
        }
    }

    /// <summary>
    /// Perform an API transaction using HTTP/POST.
    /// </summary>
    /// <typeparam name="Q">Type of input.</typeparam>
    /// <typeparam name="R">Type of output.</typeparam>
    /// <param name="method">CUBE method being called.</param>
    /// <param name="input">Input to send.</param>
    /// <returns>Result received.</returns>
    private async Task<R> TransactAPI_HTTP<Q, R>(string method, Q input)
    {
        HttpWebRequest? request = null;
        WebExceptionStatus wexstatus = WebExceptionStatus.Success;
        HttpWebResponse response;
        Exception? protocolerror;
        try
        {
            request = await CreateRequest("POST", queryparams: null, urisuffix: method);
            request.ContentType = "x-application/dratavel";
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            //
            // Serialize content into memory buffer and send.
            //
            using (MemoryStream buffer = new MemoryStream())
            {
                using (Stream stream = await request.GetRequestStreamAsync())
                {
                    // The request body is fully serialized into memory before it is copied. A
                    // serialization error then happens before any body bytes are written to the
                    // request stream.
                    Serializer.SerializeToStream(buffer, input!);
                    buffer.Position = 0;
                    await buffer.CopyToAsync(stream);
                    await stream.FlushAsync();
                }
            }
            //
            // Wait for response.
            //
            response =
                (HttpWebResponse)await request.GetResponseAsync();
            protocolerror = null;
        }
        catch (WebException e)
        {
            throw TranslateException(e, method).PreserveStackTrace();
        }
        finally
        {
            // The request slot is released before the response is read. Releasing here also covers
            // the error paths, so the allocation never stays held.
            ReleaseRequest(request);
        }
        // protocolerror is always null at this point. Only a non-OK status reaches this branch;
        // HttpWebRequest normally throws on error statuses, which then go through
        // TranslateException.
        if (protocolerror != null || HttpStatusCode.OK != response.StatusCode)
        {
            string? responsetext = null;
            try
            {
                using (Stream respstream = response.GetResponseStream())
                {
                    responsetext = new StreamReader(respstream).ReadToEnd();
                }
            }
            catch (Exception e)
            {
                responsetext = $"unavailable: {e.ToSummaryString()}";
            }
            Warning(Verbose,
                $"E4267-03: CUBE client HTTP request failed" +
                $" ({wexstatus}, {(int)response.StatusCode}):",
                responsetext ?? "(no response content)",
                protocolerror?.ToString());
            List<Exception> errors = new List<Exception>();
            if (protocolerror != null)
            {
                errors.Add(protocolerror);
            }
            // Each server message that starts with a code like "E1234-56:" becomes its own server
            // exception. More than one becomes an AggregateException.
            foreach (Match match in new Regex(@"\w\d{4}-\d{2}\:.*").Matches(responsetext))
            {
                errors.Add(new CubeServerException(match.Value));
            }
            protocolerror = errors.Count < 2 ? errors.FirstOrDefault() : new AggregateException(errors);
            throw new CubeClientException(
                $"E4267-03: CUBE client HTTP request at" +
                $" {Location.Quote()} failed ({(int)response.StatusCode}).",
                inner: protocolerror,
                responsetext: responsetext);
        }
        //
        // Extract response.
        //
        using (Stream stream = response.GetResponseStream())
        {
            return Serializer.DeserializeFromStream<R>(stream)!;
        }
    }

    /// <summary>
    /// Perform an API transaction using a web-socket.
    /// </summary>
    /// <typeparam name="Q">Type of input.</typeparam>
    /// <typeparam name="R">Type of output.</typeparam>
    /// <param name="method">CUBE method being called.</param>
    /// <param name="request">Input to send.</param>
    /// <returns>Result received.</returns>
    private async Task<R> TransactAPI_WS<Q, R>(string method, Q request)
    {
        ClientWebSocket? socket = null;
        int retrycount = 0;
        CancellationTokenSource cancel = new CancellationTokenSource();
        // A single 10-second cancellation covers the whole call, retry included, so a retry gets
        // only whatever time is left.
        cancel.CancelAfter(TimeSpan.FromSeconds(10));
        while (true)
        {
            try
            {
                //
                // Allocate a web-socket and submit the request.
                //
                socket = await AllocateWebSocketClient();
                byte[] requestbytes = Serializer.SerializeToArray(request!);
                await socket.SendAsync(new ArraySegment<byte>(requestbytes), WebSocketMessageType.Binary,
                    true, cancel.Token);
                //
                // Receieve the response.
                //
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] receivebuffer = new byte[8192];
                    WebSocketReceiveResult receiveresult;
                    do
                    {
                        receiveresult =
                            await socket.ReceiveAsync(new ArraySegment<byte>(receivebuffer), cancel.Token);
                        switch (receiveresult.MessageType)
                        {
                            default:
                                throw new CubeClientException(
                                    $"M4551-14: CUBE web-socket message-type" +
                                    $" {receiveresult.MessageType} was unexpected.");
                            case WebSocketMessageType.Binary:
                            case WebSocketMessageType.Text:
                                break;
                            case WebSocketMessageType.Close:
                                // A close frame with a description carries the host's error text
                                // and is passed on as the inner server exception.
                                if (receiveresult.CloseStatusDescription != null)
                                {
                                    throw new CubeClientException(
                                        $"E4552-04: CUBE web-socket closed ({receiveresult.CloseStatus}).",
                                        new CubeServerException(receiveresult.CloseStatusDescription));
                                }
                                else
                                {
                                    throw new CubeClientException(
                                        $"E4551-15: CUBE web-socket connection closed.");
                                }
                        }
                        // Frames are added to the buffer until EndOfMessage, so a response larger
                        // than 8192 bytes is put back together before it is deserialized.
                        buffer.Write(receivebuffer, 0, receiveresult.Count);
                    } while (!receiveresult.EndOfMessage);
                    //
                    // Translate the response, throwing an exception here would 
                    // cause a retry, which we do not want.
                    //
                    buffer.Position = 0;
                    // The response is read as object, so an ErrorIndication from the host can be
                    // told apart from the expected R.
                    object? responseobj = Serializer.DeserializeFromStream<object>(buffer);
                    if (responseobj is R result)
                    {
                        return result;
                    }
                    else if (responseobj is ErrorIndication errorindication)
                    {
                        Exception? se =
                            ExceptionExtensions.ParseSummaryErrorMessage(null, errorindication.ErrorMessage, null);
                        throw new CubeClientException(
                            $"E5143-07: CUBE method {method} failed:",
                            se);
                    }
                    else
                    {
                        throw new CubeClientException(
                            $"E5143-08: CUBE method {method} host response [{responseobj?.ToString()}] was not accepted.");
                    }
                }
            }
            catch (Exception e)
            {
                // A web-socket transaction is retried once, on a new socket, and only when the
                // error is an IOException. Protocol, close and deserialization errors fail right
                // away.
                if (e is IOException && retrycount++ < 1)
                {
                    Warning(Verbose,
                        $"W4736-10: CUBE client {Location.Quote()} RETRY web-socket:",
                        e);
                    socket?.Dispose();
                    socket = null;
                    continue;
                }
                throw new CubeClientException(
                    $"E4552-03: CUBE client {Location.Quote()} transaction failed.",
                    inner: e);
            }
            finally
            {
                // The socket is disposed on every exit, including a successful return, so each
                // transaction uses its own socket from the pool.
                socket?.Dispose();
            }
        }
    }

    /// <summary>
    /// Allocate a client HTTP request.
    /// </summary>
    /// <param name="uri">Target URI.</param>
    /// <param name="method">Verb to use.</param>
    /// <returns>Allocated request.</returns>
    private Task<HttpWebRequest?> AllocateRequest(string uri, string method)
    {
        //
        // Forward the allocation request.
        //
        return QueueEvent(new AllocateRequestEvent(uri, method)).Task;
    }

    /// <summary>
    /// Release an instance of an allocated client HTTP request.
    /// </summary>
    /// <param name="request">Response previously returned by this node.</param>
    private void ReleaseRequest(HttpWebRequest? request)
    {
        //
        // Forward the release notice.
        //
        if (request != null)
        {
            QueueEvent(new ReleaseRequestEvent(request));
        }
    }

    /// <summary>
    /// Schedule any waiting allocation requests.
    /// </summary>
    private void ScheduleWaiters()
    {
        Check(IsProcessing);
        Check(State is Running);
        //
        // Schedule waiting authentication requests conditionally.
        //
        _connectwaiters.Requeue((e) => QueueEvent(e));
        //
        // Pump out requests waiting for acquisition.
        //
        while (_active.Count < NumberOfParallelRequests && 0 < _waiters.Count)
        {
            Exception? error = null;
            AllocateRequestEvent request = _waiters.Dequeue();
            try
            {
                request.Result = CreatePooledRequest(request);
                _active.Add(request.Result);
            }
            catch (Exception e)
            {
                error = e;
            }
            // Complete is called whether or not creation failed, so a waiter never hangs. On
            // failure it receives the error and nothing is added to _active.
            request.Complete(error);
        }
    }

    /// <summary>
    /// Fail all waiters.
    /// </summary>
    /// <param name="error">Error to present.</param>
    private void FailWaiters(Exception error)
    {
        // Completion is deferred to a worker, so waiter continuations do not run inside the
        // state-machine dispatch that entered Failed or Final.
        DeferredCompletionWorker.Instance.QueueWork(
            () => _waiters.Complete(error));
        DeferredCompletionWorker.Instance.QueueWork(
            () => _connectwaiters.Complete(error));
    }

    /// <summary>
    /// Create a basic HTTP/web request.
    /// </summary>
    /// <param name="uri">URI target.</param>
    /// <param name="method">HTTP method.</param>
    /// <returns>Ready to use request.</returns>
    private HttpWebRequest CreateBasicRequest(string uri, string method)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        // Every request uses one named connection group, and the proxy is bypassed.
        request.ConnectionGroupName = "CUBE";
        request.Method = method;
        request.Proxy = null;
        return request;
    }

    /// <summary>
    /// Create a request for a connection pool.
    /// </summary>
    /// <param name="e">Data available for creation of request.</param>
    /// <returns>Pool request.</returns>
    private HttpWebRequest CreatePooledRequest(AllocateRequestEvent e)
    {
        //
        // Create a basic request.
        //
        HttpWebRequest chr = CreateBasicRequest(e.URI, e.Method);
        //
        // Add authentication.
        //
        switch (_sauth)
        {
            case AuthStatus.Certificate:
                AddClientCertificates(chr);
                break;
            case AuthStatus.AccessToken:
                // The token is read as currently cached and is not refreshed here. A null token
                // produces the header value "Bearer " with nothing after it.
                chr.Headers.Add("Authorization", $"Bearer {_token?.access_token}");
                break;
        }
        return chr;
    }
    /// <summary>
    /// Add the X509 certificate(s) on this  client request to the request as
    /// the client-certificate(s) (as appropriate).
    /// </summary>
    /// <param name="request">Request to manipulate.</param>
    /// <returns>True if client certificates were found and assigned to the
    /// request, false if no client certificates were defined.</returns>
    private bool AddClientCertificates(HttpWebRequest request)
    {
        bool result = false;
        X509Certificate2Collection? certs = ClientCertificates;
        // A collection that exists but is empty is treated like no certificates, and the request
        // stays unchanged.
        if (certs != null && certs.Cast<X509Certificate2>().FirstOrDefault() != null)
        {
            request.ClientCertificates.AddRange(certs);
            result = true;
        }
        return result;
    }
    /// <summary>
    /// Acquire the access-token for this connection.
    /// </summary>
    /// <returns>CUBE access token result.</returns>
    private async Task<string?> GetAccessToken()
    {
        // A new token is fetched only once the cached expiry has passed; until then the cached
        // access_token is returned, even if it is null.
        if (_tokenexpires < DateTime.UtcNow)
        {
            TokenRequest request = new TokenRequest();
            request.URI = LocationURI.ToString();
            request.UserName = UserName;
            X509Certificate2Collection? certs = ClientCertificates;
            Trace(
                Verbose,
                "M4911-19: requesting access-token ...",
                Log.GetStackTrace());
            CaptureAccessToken(
                await AccessTokenManager.AcquireTokenAsync(
                    request,
                    (l, u) => certs));
        }
        return _token?.access_token;
    }
    /// <summary>
    /// Capture the given CUBE access token, or clear the token if
    /// the given value is null.
    /// </summary>
    /// <param name="token">Token or null.</param>
    private void CaptureAccessToken(AccessToken? token)
    {
        if (token != null && token.access_token != null)
        {
            int interval = token.expires_in;
            // Tokens with more than 30 seconds of life are treated as expiring 10 seconds early,
            // so a request made near the limit fetches a fresh token instead of sending one the
            // host is about to reject. For example, expires_in 3600 gives 3590 seconds; expires_in
            // 30 or less is kept as is.
            if (30 < interval)
            {
                interval -= 10;
            }
            _token = token;
            _tokenexpires = DateTime.UtcNow.AddSeconds(interval);
        }
        else
        {
            _token = null;
            // A default expiry lies in the past, so the next GetAccessToken call always asks for a
            // new token.
            _tokenexpires = default;
        }
    }
    /// <summary>
    /// Perform the work of reaching a connection state.
    /// </summary>
    private async void ConnectWork()
    {
        List<AuthStatus> attempted = new List<AuthStatus>();
        List<Exception> errors = new List<Exception>();
        AuthStatus selected = AuthStatus.None;
        bool successful = false;
        Exception? error = null;
        int retrycount = 0;
        int timeoutms = (int)ConnectTimeout.TotalMilliseconds;
        while (true)
        {
            error = null;
            try
            {
                attempted = DetermineAuthMethods();
                // Methods are tried in the preference order given by DetermineAuthMethods. The
                // first OPTIONS response whose X-Cube-UserName header matches stops the loop. If
                // none match, the collected mismatch errors are combined into one authentication
                // error.
                foreach (AuthStatus am in attempted)
                {
                    Trace(
                        ShowConnect,
                        $"M4911-05: CUBE client {Location.Quote()} requesting" +
                        $" OPTIONS interface version {InterfaceVersion}" +
                        $" timeout {timeoutms}ms level [{am}] ...");
                    HttpWebRequest request =
                        CreateBasicRequest(LocationURI.ToString(), "OPTIONS");
                    request.ReadWriteTimeout = timeoutms;
                    request.Timeout = timeoutms;
                    request.Headers.Add("X-CubeAPIVersion", InterfaceVersion);
                    //
                    // Access method and level include: 
                    //  o Certificate-based TLS, anonymous: client-cert to use in tls.
                    //  o Certificate-based TLS, authenticated: client-cert in tls, access-token 
                    //    in message.
                    //  o Plain-text with access-token, authenticated: client-cert from none, 
                    //    access-token in message.  Why allowed?  Host may be using a CA cert 
                    //    then, and only want to authorize the user, not the machine.
                    //
                    switch (am)
                    {
                        case AuthStatus.Certificate:
                            //
                            // Original TLS with CUBE cert access.
                            //
                            AddClientCertificates(request);
                            break;
                        case AuthStatus.AccessToken:
                            //
                            // Bearer type access with extended private key.
                            //
                            string? token = await AccessToken;
                            request.Headers.Add("Authorization", $"Bearer {token}");
                            break;
                        case AuthStatus.Anonymous:
                            //
                            // Basically unapproved guess.
                            //
                            break;
                    }
                    // A non-success HTTP status throws here and leaves the loop, so the remaining
                    // methods are not tried for that error.
                    HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync();
                    //
                    // Check that the response indicates that the proposed method
                    // actually works.
                    //
                    if (CheckOptionResponse(response, am, errors))
                    {
                        successful = true;
                        selected = am;
                        break;
                    }
                }
                if (!successful)
                {
                    throw new CubeAuthenticationException(
                        $"E4911-20: CUBE client authentication failed.",
                        errors.CombineToOne());
                }
            }
            catch (Exception ex)
            {
                error = ex.PruneToSignificant();
                Warning(
                    ShowConnect || ShowWarnings,
                    $"E4911-07: CUBE client {Location.Quote()} connection failed" +
                    $" [{error.GetType().Name}]:",
                    $"UserName: {UserName ?? "(not specified)"}",
                    ClientCertificates?.ToDebugString(),
                    error);
            }
            // Only a TLS secure-channel failure is retried, once, after 500 ms. Any other error,
            // or a second TLS failure, ends the loop with that error.
            if (error is WebException wex2 && retrycount < 1 &&
                wex2.Status == WebExceptionStatus.SecureChannelFailure)
            {
                Warning(true,
                    $"R5073-23: CUBE client TLS failure, delay and retry ...");
                ++retrycount;
                await Task.Delay(500);
                continue;
            }
            break;
        }
        // The cause is wrapped so that waiters and the Failed state hold a connect exception. A
        // null error means success and leaves the selected method in place.
        if (error != null)
        {
            error =
                new CubeConnectException(
                    $"E5156-11: CUBE repository {Location.Quote()}" +
                    $" connection failed [{error.GetType().Name}].",
                    error);
        }
        QueueEvent(new ConnectStatusEvent(error, selected));
    }

    /// <summary>
    /// Check that option response was okay.
    /// </summary>
    private bool CheckOptionResponse(HttpWebResponse response, AuthStatus am, List<Exception> errors)
    {
        bool result = false;
        string? confusername = response.Headers["X-Cube-UserName"];
        // A null user name is expected to be confirmed by the host as "anonymous". Any other
        // header value, or a missing one, rejects the method.
        string expectuser = UserName ?? "anonymous";
        if (string.IsNullOrWhiteSpace(confusername))
        {
            errors.Add(new CubeAuthenticationException(
                $"W4910-15: CUBE authentication method [{am}] unsuccessful, missing username indication."));
        }
        else if (confusername != expectuser)
        {
            errors.Add(new CubeAuthenticationException(
                $"W4911-02: CUBE authentication method [{am}] unsuccessful, username mismatch ({expectuser}, {confusername})."));
        }
        else
        {
            result = true;
        }
        return result;
    }
    /// <summary>
    /// Determine the authentication method(s) to use based on what is known
    /// about the remote host.
    /// </summary>
    /// <returns>Sequence of preference-ordered methods.</returns>
    private List<AuthStatus> DetermineAuthMethods()
    {
        List<AuthStatus> result = new List<AuthStatus>();
        //
        // The 'server' of the server/client api do not map well in this instance.
        // Here we're talking about the 'client' client who's server is the CUBE node
        // being communicated with.
        //
        if (LocationURI.Scheme == "https")
        {
            if (Security != null)
            {
                //
                // Certificate-level is useful when running under some sort of CA issuance,
                // thus the machine is authenticated using the CA certificate.  Access token
                // is then used for user-level authentication when certificate is present.
                //
                // Should be the currnet preferred session mode.
                //
                result.Add(AuthStatus.Certificate);
                result.Add(AuthStatus.AccessToken);
            }
            else
            {
                result.Add(AuthStatus.Anonymous);
            }
        }
        else
        {
            // Over plain transport, certificate auth is never offered: only an access token or
            // anonymous access is tried.
            Warning(
                true, 
                $"W4910-14: HAZARD: CUBE client unsecure connection to" +
                $" {LocationURI.ToString().Quote()}.");
            if (Security != null)
            {
                //
                // User-level auth strongly indicates machine cert
                // communication, not usual over plain-text.  In the
                // non-CA case of PKI where the CUBE cert may be presented
                // directly, this may need review.
                //
                result.Add(AuthStatus.AccessToken);
            }
            else
            {
                result.Add(AuthStatus.Anonymous);
            }
        }
        return result;
    }
    /// <summary>
    /// Add a wait-for-connection when waiting for a request allocation.
    /// </summary>
    /// <returns>Connection wait task.</returns>
    private Task ConnectionWait()
    {
        return QueueEvent(new ConnectWaitEvent()).Task;
    }
    /// <summary>
    /// Allocate a web-socket.
    /// </summary>
    private async Task<ClientWebSocket> AllocateWebSocketClient()
    {
        return await WSPOOL.AllocateWebSocketClient(
            Location, () => GetAccessToken(), ClientCertificates);
    }

    /// <summary>
    /// Create a client notification listener to consume notifications
    /// from CUBE.
    /// </summary>
    /// <param name="instance">SUbscription name.</param>
    /// <returns>Client listener.</returns>
    public async Task<INotificationListener> CreateNotificationListener(string instance)
    {
        // The instance name is checked before a socket is allocated, so a blank name uses no pool
        // resources.
        if (string.IsNullOrWhiteSpace(instance))
        {
            throw new ArgumentException(
                "E4923-02: notification listener instance required.");
        }
        ClientWebSocket socket = await AllocateWebSocketClient();
        NotificationControl control = new NotificationControl();
        control.Instance = instance;
        control.Enable = true;
        byte[] controlbytes = Serializer.SerializeToArray(control);
        await socket.SendAsync(
            new ArraySegment<byte>(controlbytes), WebSocketMessageType.Binary, 
            true, CancellationToken.None);
        // The listener takes ownership of the socket and is not disposed here.
        CubeNotificationListener result = new CubeNotificationListener(socket);
        result.Start();
        return result;
    }

    /// <summary>
    /// React to entering a new state.
    /// </summary>
    /// <param name="snew">State entered.</param>
    protected override void OnEnterState(StateBase snew)
    {
        base.OnEnterState(snew);
        if (snew is Connecting)
        {
            // ConnectWork is async void, so its errors cannot reach a caller. Every outcome,
            // success or failure, must be reported by queueing a ConnectStatusEvent at the end.
            Task.Factory.StartNew(ConnectWork);
        }
        else if (State is Running)
        {
            ScheduleWaiters();
        }
        else if (State is Failed failed)
        {
            FailWaiters(failed.Error);
        }
        else if (State is Final)
        {
            FailWaiters(new ObjectDisposedException(nameof(CubeHttpClient)));
        }
    }

    /// <summary>
    /// Start connecting when still in the initial state.
    /// </summary>
    private void Initialize()
    {
        if (State is Initial)
        {
            SetState(new Connecting());
        }
    }

    /// <summary>
    /// Process a request allocation.
    /// </summary>
    /// <param name="e">Allocation event.</param>
    private void ProcessAllocateRequest(AllocateRequestEvent e)
    {
        bool queued = false;
        Exception? error = null;
        try
        {
            Initialize();
            if (State is Connecting)
            {
                // While connecting, the request is only queued. ScheduleWaiters runs it after the
                // Running state is entered, or FailWaiters fails it if the connect fails.
                queued = _waiters.Enqueue(e);
            }
            else if (State is Running)
            {
                queued = _waiters.Enqueue(e);
                ScheduleWaiters();
            }
            else if (State is Failed failed)
            {
                // A failed client stays failed for 5 seconds and hands the stored error to every
                // allocation in that window. After that, an allocation starts a new connect
                // attempt and waits for it, which limits how fast the host is retried.
                if (failed.TimeEntered.AddSeconds(5) < DateTime.UtcNow)
                {
                    SetState(new Connecting());
                    queued = _waiters.Enqueue(e);
                }
                else
                {
                    error = failed.Error;
                }
            }
            else
            {
                throw new ObjectDisposedException(nameof(CubeHttpClient));
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        // An event that was queued is completed later by the queue. Completing it here too would
        // finish it twice, so only events that were not queued are completed with the error, or
        // with null when there is none.
        if (!queued)
        {
            e.Complete(error);
        }
    }

    /// <summary>
    /// Process the release of an allocated request.
    /// </summary>
    /// <param name="e">Release event.</param>
    private void ProcessReleaseRequest(ReleaseRequestEvent e)
    {
        if (_active.Remove(e.Request) && State is Running)
        {
            ScheduleWaiters();
        }
    }

    /// <summary>
    /// Process the outcome of a connection attempt.
    /// </summary>
    /// <param name="e">Connection status event.</param>
    private void ProcessConnectStatus(ConnectStatusEvent e)
    {
        // A status that arrives outside Connecting is reported and not applied, so a late connect
        // result cannot overwrite the current state.
        if (State is Connecting)
        {
            if (e.Error == null)
            {
                // _sauth is set before entering Running, because OnEnterState schedules waiters at
                // once and CreatePooledRequest reads _sauth to add the credentials.
                _sauth = e.SelectedMethod;
                SetState(new Running());
            }
            else
            {
                SetState(new Failed(e.Error));
            }
        }
        else
        {
            ReportUnhandledEvent(e);
        }
    }

    /// <summary>
    /// Process a wait for the connection.
    /// </summary>
    /// <param name="e">Wait event.</param>
    private void ProcessConnectWait(ConnectWaitEvent e)
    {
        bool queued = false;
        Exception? error = null;
        try
        {
            Initialize();
            if (State is Connecting)
            {
                queued = _connectwaiters.Enqueue(e);
            }
            else if (State is not Running)
            {
                if (State is Failed failed)
                {
                    error = failed.Error;
                }
                else
                {
                    throw new InvalidOperationException(
                        $"E5137-07: can not transact in state [{State?.ToString()}].");
                }
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        if (!queued)
        {
            e.Complete(error);
        }
    }

    /// <summary>
    /// Create a request on the host location.
    /// </summary>
    /// <param name="method">HTTP method.</param>
    /// <param name="queryparams">Optional query parameters.</param>
    /// <param name="urisuffix">Optional path relative to the location.</param>
    /// <returns>Allocated request.</returns>
    private async Task<HttpWebRequest> CreateRequest(string method, NameValueCollection? queryparams = null, string? urisuffix = null)
    {
        Uri uri = LocationURI;
        if (queryparams != null)
        {
            // Query parameters are attached to the suffix. With no suffix the query is resolved
            // against the location itself.
            urisuffix = $"{urisuffix}?{UriConverter.EncodeQueryString(queryparams)}";
        }
        if (!string.IsNullOrWhiteSpace(urisuffix))
        {
            uri = new Uri(uri, urisuffix);
        }
        HttpWebRequest request = (await AllocateRequest(uri.ToString(), method))!;
        // The method is set again in case the pooled request was created for another verb.
        request.Method = method;
        return request;
    }

    /// <summary>
    /// Determine whether the selected authentication uses an access-token.
    /// </summary>
    private bool ShouldUseAccessToken()
    {
        // This depends on the enum order None, Certificate, AccessToken, Anonymous: it is true for
        // AccessToken and for Anonymous. Reordering the enum changes the result.
        return AuthStatus.Certificate < _sauth;
    }

    /// <summary>
    /// Convert a failed attach result into an exception.
    /// </summary>
    /// <param name="result">Failed attach result.</param>
    /// <returns>Matching exception.</returns>
    private Exception ConvertToException(AttachResult result)
    {
        Exception error;
        // A result without a message gets one built from its error code.
        string message = result.ErrorMessage ?? $"E4923-05: CUBE attach error code {result.ErrorCode}.";
        if (result.ErrorCode == ErrorStatusCode.AccessDenied)
        {
            error = new CubeAccessException(message, null);
        }
        else
        {
            error = new CubeClientException(message, null, null);
        }
        return error;
    }

    /// <summary>
    /// Connecting to the CUBE host.
    /// </summary>
    class Connecting : StateBase
    {
    }
    /// <summary>
    /// Client is up and running.
    /// </summary>
    class Running : StateBase
    {
    }
    /// <summary>
    /// Client failed.
    /// </summary>
    class Failed : StateBase
    {
        public Exception Error { get; }
        public DateTime TimeEntered { get; }

        public Failed(Exception error)
        {
            Error = error;
            TimeEntered = DateTime.UtcNow;
        }
    }
    /// <summary>
    /// Closing the connection.
    /// </summary>
    class Closing : StateBase
    {
    }
    /// <summary>
    /// HTTP connection allocation event.
    /// </summary>
    class AllocateRequestEvent : WaitableEventTaskBase<HttpWebRequest>
    {
        public string URI { get; }
        public string Method { get; }
        public AllocateRequestEvent(string uri, string method)
        {
            URI = uri;
            Method = method;
        }
    }
    /// <summary>
    /// HTTP connection release event.
    /// </summary>
    class ReleaseRequestEvent : EventBase
    {
        public HttpWebRequest Request { get; }
        public ReleaseRequestEvent(HttpWebRequest request)
        {
            Request = request;
        }
    }
    /// <summary>
    /// Response to authentication attempts.
    /// </summary>
    class ConnectStatusEvent : EventBase
    {
        /// <summary>
        /// Authentication error, or null if successful.
        /// </summary>
        public Exception? Error { get; }
        /// <summary>
        /// Authentication response.
        /// </summary>
        public AuthStatus SelectedMethod { get; }

        public ConnectStatusEvent(Exception? error, AuthStatus selected)
        {
            Error = error;
            SelectedMethod = selected;
        }
    }
    /// <summary>
    /// Wait Event to wait until a method is authenticated.
    /// </summary>
    class ConnectWaitEvent : WaitableEventTaskBase<int>
    {

    }
    /// <summary>
    /// Current status of authentication.
    /// </summary>
    enum AuthStatus
    {
        /// <summary>
        /// Unknown status.
        /// </summary>
        None,
        /// <summary>
        /// Client certificate in use.
        /// </summary>
        Certificate,
        /// <summary>
        /// Access token in use.
        /// </summary>
        AccessToken,
        /// <summary>
        /// Anonymous access.
        /// </summary>
        Anonymous
    }

    /// <summary>
    /// Uniqueness counter generator.
    /// </summary>
    static int _idseed;
    /// <summary>
    /// Waiters for a connection.
    /// </summary>
    private readonly WaitableEventQueue<AllocateRequestEvent> _waiters;
    /// <summary>
    /// Waiters for a connection.
    /// </summary>
    private readonly WaitableEventQueue<ConnectWaitEvent> _connectwaiters;
    /// <summary>
    /// Allocated connections.
    /// </summary>
    private readonly HashSet<HttpWebRequest> _active;
    /// <summary>
    /// Unique client identifier.
    /// </summary>
    private readonly int _id;
    /// <summary>
    /// Security authentication mode in use.
    /// </summary>
    AuthStatus _sauth;
    /// <summary>
    /// The given location of the host to retrieve from.
    /// </summary>
    private string? _givenlocation;
    /// <summary>
    /// Validated location of the host to utilize.
    /// </summary>
    private readonly Lazy<Uri> _location;
    /// <summary>
    /// The caller-provided credential value.
    /// </summary>
    private object? _givencredential;
    /// <summary>
    /// Security authentication context.
    /// </summary>
    private Lazy<ISecurityContext?> _security;
    /// <summary>
    /// Assigned client certificate(s).
    /// </summary>
    private Lazy<X509Certificate2Collection?> _clientcertificates;
    /// <summary>
    /// Access token, or null.
    /// </summary>
    private AccessToken? _token;
    /// <summary>
    /// Current token's expiration time.
    /// </summary>
    private DateTime _tokenexpires;
}
