/*
 * Serves one TCP connection from accept to close. Execute wraps the socket stream in a byte
 * counter, and in TLS when the server has an X509Certificate2, then loops. Each pass reads a
 * header up to the blank line, parses it into a request and a response, waits for the server's
 * TriggerExecute, runs the handler, and lets the response send its header and body before
 * flushing. If the handler called SwitchToRawMode, the stream then goes to the raw socket service
 * until that service calls Close. Any exception, including the peer closing, ends the loop, closes
 * the stream and client, and reports the context as closed.
 */
using Common;
using Communication.Interfaces;
using Communication.Interfaces.HTTP;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Implementation;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using IHttpAsyncHandler = Communication.Interfaces.IHttpAsyncHandler;

namespace Communication.Server.HTTP.X5262
{
    internal class HttpContext5262 : HttpContextLocal, IRawSocketContext
    {
        private HttpRequest5262 _request;
        private HttpResponse5262 _response;
        /// <summary>
        /// Completed by TriggerExecute to let the queued request run; replaced for each request.
        /// </summary>
        private TaskCompletionSource<int> _triggerexecute;
        /// <summary>
        /// Completed by the raw service's Close so the connection loop can resume.
        /// </summary>
        private TaskCompletionSource<int> _rawserviceclosed;
        private IHttpHandlerWrapper _handler;
        private Stream _io;
        /// <summary>
        /// Set by SwitchToRawMode and checked after each response is flushed.
        /// </summary>
        private IRawSocketService _rsservice;
        private object _rsparam;
        /// <summary>
        /// Sits beneath any TLS layer, so the counts include TLS record overhead.
        /// </summary>
        private CountingStream5262 _counter;
        /// <summary>
        /// Counter values when the current request began; e.g. 5000 bytes read before and 5400 now
        /// give InputBytes 400.
        /// </summary>
        private long _inputmark, _outputmark;
        private DateTime _starttime;

        public override TcpClient Client { get; }
        public override System.Net.EndPoint ClientIP => Client.Client.RemoteEndPoint;
        public override System.Net.EndPoint ServerIP => Client.Client.LocalEndPoint;
        public override DateTime StartTime => _starttime;
        public override long BytesReceived => _counter?.BytesRead ?? 0;
        public override long BytesSent => _counter?.BytesWritten ?? 0;
        public override long InputBytes => BytesReceived - _inputmark;
        public override long OutputBytes => BytesSent - _outputmark;
        public override int ID { get; }

        internal override HttpServer S { get; }
        public override HttpServerUtilityBase Server => S;
        public override bool IsSecure => S.ServerCertificate != null;
        public override HttpRequestBase Request => _request;
        public override HttpResponseBase Response => _response;

        public HttpServerClientInfo Info { get; }


        internal Stream IO => _io;
        bool IRawSocketContext.IsConnected => IO != null;
        Stream IRawSocketContext.Socket => IO;

        public HttpContext5262(HttpServer server, HttpServerClientInfo info, TcpClient client)
        {
            S = server;
            Client = client;
            ID = ObjectNumberFactory.GetNextID();
            Info = info;
        }
        public override string ToString() => "HttpContext(" + ID.ToString() + ")";

        internal void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// Execute is async void, so Start returns at its first await and no error reaches the
        /// caller; failures are only logged.
        /// </summary>
        public override void Start()
        {
            Execute();
        }

        public override void Close()
        {
        }
        internal override void TriggerExecute()
        {
            // Ignored before the first request; a second call for the same request throws, since a
            // completion source completes only once.
            _triggerexecute?.SetResult(0);
        }

        private async void Execute()
        {
            try
            {
                // Both fields point at the counting stream; _io is replaced below by a TLS stream
                // built over it.
                _io = _counter = new CountingStream5262(Client.GetStream());
                if (S.ServerCertificate is X509Certificate2 servercert)
                {
                    _io = await SecurityHandshake(servercert);
                }
                // One pass per request on a kept-alive connection; only an exception exits, such
                // as the peer closing while the next header is awaited.
                while (true)
                {
                    _inputmark = BytesReceived;
                    _outputmark = BytesSent;
                    MemoryStream headerStream = await ReadUntilDoubleCRLFAsync(_io);
                    // Taken after the header arrives, so idle time between requests is not
                    // counted.
                    _starttime = DateTime.UtcNow;

                    (HttpRequest5262 rq, HttpResponse5262 rs) = ParseRequestHeader(headerStream);
                    _request = rq;
                    _response = rs;

                    Trace(ShowHeaders || ShowIO, LogSeverity.network, "M5262-01: HTTP ====> " + _request.HttpMethod + " " + _request.Path, _request.Headers.ToDebugString(), HexDump.Convert(headerStream));

                    // Order matters: the handler runs, OnHandlerCompleted then sends the header
                    // and the buffered body or the final chunk, and the flush follows before the
                    // next header or raw mode.
                    Info.ReportContext(this, HttpServerClientEvent.ExecuteRun);
                    await ProcessRequest();
                    Info.ReportContext(this, HttpServerClientEvent.ExecuteCompleted);
                    await _response.OnHandlerCompleted();
                    await IO.FlushAsync();

                    // raw socket service if any
                    if (_rsservice != null)
                    {
                        // Created before Start so a Close made during Start still finds it.
                        _rawserviceclosed = new TaskCompletionSource<int>();
                        _rsservice.Start(this, _rsparam);
                        // When the raw service closes, the loop reads another header from the same
                        // stream.
                        await _rawserviceclosed.Task;
                    }
                }
            }
            catch (Exception ex)
            {
                // Also reached on a normal peer close, which is logged as a warning too.
                Trace(true, LogSeverity.warning, "E5262-05: HTTP context processing failed:\n" + ex.ToSummaryString(), ex);
            }
            finally
            {
                _io?.Close();
                _io = null;
                Client.Dispose();
                Info.ReportContext(this, HttpServerClientEvent.Closed);
            }
            Trace(true, LogSeverity.network, "M5262-15: context terminates.");
        }


        // TLS security handshake
        private async Task<Stream> SecurityHandshake(X509Certificate2 servercert)
        {
            SslStream ssl = new SslStream(_io);
            // A failed handshake throws into Execute's catch and ends the connection.
            await ssl.AuthenticateAsServerAsync(servercert);
            return ssl;
        }

        // process request
        private async Task ProcessRequest()
        {
            try
            {
                // Created before QueueExecute so a TriggerExecute that follows at once completes
                // this request's task.
                _triggerexecute = new TaskCompletionSource<int>();
                Info.QueueExecute(this);
                await _triggerexecute.Task;

                _handler = S.GetHandler(this, Request.RawUrl);
                await InvokeHandler(_handler);
            }
            catch (Exception ex)
            {
                // Any failure in scheduling, lookup or handling becomes an error status here
                // instead of propagating, so Execute still sends a response and keeps the
                // connection.
                _response.StatusCode = HttpStatusConverter.GetExceptionHttpStatus(ex);
            }
        }

        private async Task InvokeHandler(IHttpHandlerWrapper handler)
        {
            // Only async wrappers run; any other wrapper throws, which ProcessRequest turns into
            // an error status.
            if (handler is IHttpAsyncHandler h)
            {
                await WrapAsyncHandler(h, this);
            }
            else
            {
                throw new NotSupportedException($"E5262-04: handler [{handler?.ToString()}] was not supported.");
            }
        }

        // run the begin/end pair of an async handler as a task
        private static Task WrapAsyncHandler(IHttpAsyncHandler handler, HttpContextBase context)
        {
            // Continuations run asynchronously so code awaiting the task does not run inline on
            // the thread that calls the callback.
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            // EndProcessRequest runs inside the callback so its exception faults the task.
            AsyncCallback callback = ar =>
            {
                try
                {
                    handler.EndProcessRequest(ar);
                    tcs.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            };
            try
            {
                // The returned IAsyncResult is ignored; completion is seen only through the
                // callback.
                handler.BeginProcessRequest(context, callback, null);
            }
            catch (Exception ex)
            {
                // A throw from Begin faults the task; TrySet avoids a second exception if the
                // callback already completed it.
                tcs.TrySetException(ex);
            }
            return tcs.Task;
        }

        // HTTP 1.1 header parsing

        private (HttpRequest5262 Request, HttpResponse5262 Response) ParseRequestHeader(MemoryStream headerStream)
        {
            headerStream.Position = 0;
            // Header bytes are decoded as ASCII and split on CRLF; the trailing blank line yields
            // empty last entries, which end the loop below.
            string[] headerlines = Encoding.ASCII.GetString(headerStream.ToArray()).Split(["\r\n"], StringSplitOptions.None);
            if (headerlines.Length == 0 || string.IsNullOrWhiteSpace(headerlines[0]))
            {
                throw new InvalidOperationException("E5262-02: missing HTTP request line.");
            }

            // Example: "GET /a?b=1 HTTP/1.1" gives method GET, target /a?b=1 and version HTTP/1.1;
            // parts past the third are ignored.
            string[] requestline = headerlines[0].Split(' ', StringSplitOptions.None);
            if (requestline.Length < 3)
            {
                throw new InvalidOperationException("E5262-03: malformed HTTP request line.");
            }

            string method = requestline[0];
            string path = requestline[1];
            string version = requestline[2];

            NameValueCollection headers = new NameValueCollection();

            // Parse subsequent lines
            for (int i = 1; i < headerlines.Length; i++)
            {
                string line = headerlines[i];
                if (line.Length == 0)
                {
                    // End of header
                    break;
                }

                int colon = line.IndexOf(':');
                // Lines with no colon, or starting with one, are skipped; repeated names are added
                // to the same key, and reading it returns the values comma-joined.
                if (colon > 0)
                {
                    string key = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    headers.Add(key, value);
                }
            }

            NameValueCollection servervariables = PopulateServerVariables();

            HttpRequest5262 rq = new HttpRequest5262(this, method, path, version, headers, servervariables);
            HttpResponse5262 rs = new HttpResponse5262(rq);
            return (rq, rs);
        }

        public async Task<MemoryStream> ReadUntilDoubleCRLFAsync(Stream stream)
        {
            MemoryStream result = new MemoryStream();
            // State counts how much of CR LF CR LF has been seen: 1 after CR, 2 after CR LF, 3
            // after CR LF CR, and an LF in state 3 stops; a repeated CR keeps state 1.
            int state = 0; // state machine to detect CRLFCRLF
            bool loop = true;

            // Reading single bytes leaves any body bytes after the header unread for the request's
            // body stream.
            byte[] one = new byte[1];
            do
            {
                int bytesRead = await stream.ReadAsync(one, 0, 1);
                if (bytesRead == 0)
                {
                    // A close before the header ends surfaces as this exception and ends the
                    // connection loop.
                    throw new IOException("E5256-08: connection closed by peer.");
                }

                byte b = one[0];
                result.WriteByte(b);

                switch (state)
                {
                    case 0:
                        state = (b == 0x0D) ? 1 : 0;
                        break;
                    case 1:
                        state = (b == 0x0A) ? 2 : ((b == 0x0D) ? 1 : 0);
                        break;
                    case 2:
                        state = (b == 0x0D) ? 3 : 0;
                        break;
                    case 3:
                        if (b == 0x0A)
                        {
                            loop = false;
                        }
                        state = 0;
                        break;
                }
            } while (loop);
            result.Position = 0;
            return result;
        }

        private NameValueCollection PopulateServerVariables()
        {
            NameValueCollection servervariables = new NameValueCollection();
            Socket socket = Client?.Client;
            if (socket != null)
            {
                if (socket.LocalEndPoint is IPEndPoint localEP)
                {
                    servervariables.Add("SERVER_PORT", localEP.Port.ToString());
                    servervariables.Add("LOCAL_ADDR", localEP.Address.ToString());
                }
                if (socket.RemoteEndPoint is IPEndPoint remoteEP)
                {
                    servervariables.Add("REMOTE_ADDR", remoteEP.Address.ToString());
                    servervariables.Add("REMOTE_PORT", remoteEP.Port.ToString());
                }
            }
            return servervariables;
        }

        /// <summary>
        /// Only records the service; Execute starts it after the current response is flushed.
        /// </summary>
        Task IRawSocketContext.SwitchToRawMode(IRawSocketService ws, object rsparam)
        {
            _rsservice = ws;
            _rsparam = rsparam;
            return Task.FromResult(0);
        }
        /// <summary>
        /// This and the two methods below only log; the callback is never called.
        /// </summary>
        void IRawSocketContext.SetTimeout(object key, double timeout, Action callback)
        {
            Trace(true, LogSeverity.restraint, "@SetTimeout");
        }
        void IRawSocketContext.ClearTimeout(object key)
        {
            Trace(true, LogSeverity.restraint, "@ClearTimeout");
        }
        void IRawSocketContext.ExtendSession()
        {
            Trace(true, LogSeverity.restraint, "@ExtendSession");
        }
        void IRawSocketContext.Close()
        {
            Trace(true, LogSeverity.restraint, "@Close");
            // Resumes Execute's loop; valid once per raw session, after Execute has created the
            // completion source.
            _rawserviceclosed.SetResult(0);
        }
    }
}
