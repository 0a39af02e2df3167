/*
 * CubeNetClient carries request objects to a CUBE network node and returns the typed replies. Each
 * public operation builds a request, and TransactAPI serializes it, optionally followed by a raw
 * content stream, and sends it through the node with the current access token. The reply is
 * deserialized, and an ErrorIndication becomes an exception. The node, notification listener,
 * certificate and access ticket are created lazily on first use, so Location and Credential must
 * be set before the first call. Every transaction first awaits the authentication task, which
 * exchanges AUTH messages until the auth client has nothing more to send. Validate checks host
 * certificates and adds accepted ones to a key map that Lookup reads.
 */
namespace DRATAVEL.Network
{
    using Common;
    using global::Serialization.S4450;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Communication;
    using Communication.Client;
    using BRIVOTEC;
    using BRIVOTEC.Components;
    using BRIVOTEC.Diagnostics;
    using BRIVOTEC.Security;
    using BRIVOTEC.Security.Abstract;
    using IAuthenticationProtocolHost = BRIVOTEC.Security.IAuthenticationProtocolHost;
    using BRIVOTEC.Security.Data;
    using BRIVOTEC.Security.P4759;
    using DRATAVEL.Data;
    using DRATAVEL.Diagnostics;
    using DRATAVEL.Factory;
    using DRATAVEL.Network.Relay;
    using DRATAVEL.Security;
    using DRATAVEL.Serialization;
    using global::Security.Context;
    using System.Security.Cryptography.X509Certificates;

    public class CubeNetClient : IBRIRORIOClient, IDisposable, ICubeNetClient, IAuthenticationProtocolHost, ICertificateKeyMap
    {
        /// <summary>
        /// When this is null, Validate falls back to building an X509 chain for the certificate.
        /// </summary>
        public Func<X509Certificate2, bool> CertificateValidator { get; set; }

        public object Credential { get; set; }

        public string Location { get; set; }

        public IAccessTokenFactory TokenFactory
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool UseWebSocket { get; set; }

        /// <summary>
        /// Derived once from Credential on first access; changing Credential after that does not
        /// change the cached certificate.
        /// </summary>
        private X509Certificate2 Certificate => this._certificate.Value; private Lazy<X509Certificate2> _certificate;

        private Task<CubeNetNotificationListener> NotificationListener => _listener.Value;  private readonly Lazy<Task<CubeNetNotificationListener>> _listener;

        /// <summary>
        /// Resolved from Location on first access; every later caller awaits the same cached task,
        /// including a faulted one.
        /// </summary>
        private Task<INetworkClientNode> Node => _node.Value; private readonly Lazy<Task<INetworkClientNode>> _node;

        private ICUBEBinarySerializer Serializer => SELRARIASerializer.Instance;

        /// <summary>
        /// Not readonly: InvalidateAccessTicket replaces this Lazy so that a failed authentication
        /// is attempted again on the next call.
        /// </summary>
        private Task<IContingentAccessTicket> Ticket => this._ticket.Value; private Lazy<Task<IContingentAccessTicket>> _ticket;

        /// <summary>
        /// Nothing connects here. The Lazy instances only capture the factory methods, so Location
        /// and Credential set after construction are read at first use.
        /// </summary>
        public CubeNetClient()
        {
            _certificate = new Lazy<X509Certificate2>(ValidateCertificate);
            _listener = new Lazy<Task<CubeNetNotificationListener>>(ValidateNotificationListener);
            _node = new Lazy<Task<INetworkClientNode>>(ValidateNode);
            this.InvalidateAccessTicket();
        }

        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(CUBENetClientIOTraceFlag));
        protected bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(CUBENetClientVerboseTraceFlag));
        protected bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(CUBENetClientWarningsTraceFlag));

        /// <summary>
        /// The header prints this object left-aligned in a 30-character column, followed by the
        /// message; data is attached unformatted.
        /// </summary>
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                this.Trace(true, LogSeverity.warning, message, data);
            }
        }

        #region methods..
        /// <summary>
        /// Only a CUBE5122ClientNode can host the listener. The NotSupportedException for any other
        /// node stays in the cached task, so every later await of NotificationListener rethrows it.
        /// </summary>
        private async Task<CubeNetNotificationListener> ValidateNotificationListener()
        {
            if (await Node is CUBE5122ClientNode node)
            {
                return new CubeNetNotificationListener(node, this);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        private async Task<INetworkClientNode> ValidateNode()
        {
            return await CUBE5122ClientManager.GetClientNode(this.Location);
        }

        /// <summary>
        /// A null Credential yields no certificate. ValidateAccessTicket then skips authentication,
        /// and requests go out without an access token.
        /// </summary>
        private X509Certificate2 ValidateCertificate()
        {
            return this.Credential switch
            {
                null => null,
                ISecurityContext context => context.GetX509Certificate2(false),
                _ => throw new NotImplementedException($"TODO: get certificate from [{this.Credential}]."),
            };
        }

        /// <summary>
        /// A fresh Lazy means the next await of Ticket runs ValidateAccessTicket again instead of
        /// rethrowing the cached failure.
        /// </summary>
        private void InvalidateAccessTicket()
        {
            _ticket = new Lazy<Task<IContingentAccessTicket>>(ValidateAccessTicket);
        }

        #endregion

        public void Dispose()
        {
        }

        /// <inheritdoc/>
        public async Task<AttachResponse> Attach(byte[] anchorkey, params AttachParameters[] parameters)
        {
            // The parameters array is copied into a list; an empty array gives an empty list.
            var input = new AttachRequest()
            {
                AnchorKey = anchorkey,
                Parameters = parameters.ToList(),
            };
            return await TransactAPI<AttachRequest, AttachResponse>("ATTACH", input);
        }

        public Task<ControlResponse> Control(ControlRequest request)
        {
            // The request is passed through unchanged; failures surface as described in
            // TransactAPI.
            return TransactAPI<ControlRequest, ControlResponse>("CONTROL", request);
        }

        /// <inheritdoc/>
        public async Task<INotificationListener> CreateNotificationListener(string instance)
        {
            // Every caller gets the same cached listener, created once per client.
            return await NotificationListener;
        }

        /// <inheritdoc/>
        public async Task<Stream> Get(byte[] streamkey, object parameter = null)
        {
            // The whole content is buffered in memory. The ResponseContent callback copies the
            // rest of the response stream after the GetResponse object has been read from it, and
            // this runs before that stream is disposed.
            Stream result = new MemoryStream();
            GetRequest input = null;
            TransactParameters p = null;

            p = new TransactParameters
            {
                ResponseContent = (s) => new CopyStreamAsync(s, result).Run(default),
            };
            input = new GetRequest
            {
                Parameters = new GetParameters
                {
                    ContentKey = streamkey,
                }
            };

            await TransactAPI<GetRequest, GetResponse>("GET", input, p);

            // The position is rewound so the caller reads the copied content from the start.
            result.Position = 0;
            return result;
        }

        /// <inheritdoc/>
        public async Task<bool> Head(byte[] streamkey, object parameter = null)
        {
            var input = new HeadRequest()
            {
                Parameters = new HeadParameters()
                {
                    ContentKey = streamkey,
                },
            };

            HeadResponse result = await TransactAPI<HeadRequest, HeadResponse>("HEAD", input);

            return result.Exists;
        }

        /// <inheritdoc/>
        public async Task<IEnumerable<byte[]>> Head(IEnumerable<byte[]> keys)
        {
            // The keys are sent in one HEAD request; the result holds the keys the server reports
            // as existing.
            var request = new StreamKeySet() { StreamKeys = keys.ToList() };

            request = await this.Head(request);

            return request.StreamKeys;
        }

        /// <inheritdoc/>
        public async Task<StreamKeySet> Head(StreamKeySet argument)
        {
            var input = new HeadRequest()
            {
                KeysToCheck = argument,
            };

            var result = await TransactAPI<HeadRequest, HeadResponse>("HEAD", input);

            // A reply without KeysExisting becomes an empty set, so callers never get null.
            var r = result.KeysExisting ?? new StreamKeySet();

            return r;
        }

        public Task<ManifestResponse> Manifest(ManifestRequest request)
        {
            return TransactAPI<ManifestRequest, ManifestResponse>("MANIFEST", request);
        }

        /// <inheritdoc/>
        public Task<PullResult> Pull(PullParameters parameters)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public Task<PushResult> Push(PushRequest request)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public async Task<byte[]> Put(Stream source, PutParameters parameter = null)
        {
            // A null parameter is sent as is. The source stream is appended after the serialized
            // request, and the ContentKey returned by the server identifies the stored content.
            var input = new PutRequest()
            {
                Parameters = parameter,
            };
            var p = new TransactParameters()
            {
                RequestContent = source,
            };

            return (await TransactAPI<PutRequest, PutResponse>("PUT", input, p)).ContentKey;
        }

        public Task<QueryResponse> Query(QueryRequest request)
        {
            return TransactAPI<QueryRequest, QueryResponse>("QUERY", request);
        }

        public Task<RetentionResponse> Retain(RetentionRequest request)
        {
            return TransactAPI<RetentionRequest, RetentionResponse>("RETAIN", request);
        }

        public Task<StatusResponse> Status(StatusRequest request = null)
        {
            // A missing request is replaced by a default one, so STATUS always sends a body.
            request = request ?? new StatusRequest();
            return TransactAPI<StatusRequest, StatusResponse>("STATUS", request);
        }

        /// <inheritdoc/>
        public async Task<SubscribeResponse> Subscribe(SubscribeRequest request = null)
        {
            // The listener is obtained before SUBSCRIBE is sent, so a node that cannot host one
            // fails before the server sees the request.
            var listener = await this.NotificationListener;

            request = request ?? new SubscribeRequest();
            var r = await TransactAPI<SubscribeRequest, SubscribeResponse>("SUBSCRIBE", request);

            // Registration with the node happens only after the server accepted the subscription,
            // and only for the entries in Add.
            if (request.Add != null)
            {
                ((CUBE5122ClientNode)await Node).RegisterNotificationListener(listener, request.Add);
            }

            return r;
        }

        /// <summary>
        /// The exchange starts with data null. Each output of ap.Transact is sent as an AUTH
        /// request, and the reply's Data is fed back into it. The loop ends when Transact returns
        /// null.
        /// </summary>
        private async Task<IContingentAccessTicket> ValidateAccessTicket()
        {
            IContingentAccessTicket result = null;
            byte[] data = null;

            // The token is cleared so that the AUTH requests below go out without an access token.
            // Register fills both fields again during the exchange.
            _tokenreceived = null;
            _ticketreceived = null;

            if (this.Certificate != null)
            {
                var ap = new P4759AuthClient(this, this.Certificate);
                var node = await Node;

                Trace(ShowVerbose, LogSeverity.debug, $"M5161-10: acquiring access ticket using protocol {ap.ProtocolIdentifier.Quote()} on node [{node}] ...");

                while (true)
                {
                    data = ap.Transact(data);

                    if (data == null)
                    {
                        break;
                    }

                    var input = new AuthenticationRequest()
                    {
                        ProtocolIdentifier = ap.ProtocolIdentifier,
                        Data = data,
                    };

                    // This calls the node overload directly. The other overload awaits Ticket,
                    // which is the task running here, so it would wait on itself.
                    var response = await TransactAPI<AuthenticationRequest, AuthenticationResponse>(node, "AUTH", input);

                    data = response.Data;
                }

                Trace(ShowVerbose, LogSeverity.success, $"M5161-10: CUBE network authentication completed:", _tokenreceived.ToDebugString(), _ticketreceived.ToDebugString());

                // If Register was never called during the exchange, this is null and Ticket
                // completes with null.
                result = _ticketreceived;
            }

            return result;
        }

        private async Task<R> TransactAPI<Q, R>(string method, Q input, TransactParameters p = null)
        {
            // Every call first waits for authentication so the token is in place before the
            // request is sent; a failed authentication fails the calls waiting on it and is
            // run again on the next call.
            try
            {
                await this.Ticket;
            }
            catch
            {
                this.InvalidateAccessTicket();
                throw;
            }

            // Awaited only after authentication; this is the same cached node used by the
            // exchange.
            var node = await Node;

            return await this.TransactAPI<Q, R>(node, method, input, p);
        }

        /// <summary>
        /// The request is the serialized object, optionally followed by raw content. The reply is a
        /// serialized object, optionally followed by raw content that ResponseContent must consume
        /// before the finally block disposes the stream.
        /// </summary>
        private async Task<R> TransactAPI<Q, R>(INetworkClientNode node, string method, Q input, TransactParameters p = null)
        {
            Stream sin = null;
            Stream sout = null;

            Exception error = null;
            R result = default(R);

            // The event name carries the method, for example "CUBE.Client.CRRP.GET". A failure
            // adds a key with the exception type, for example
            // "CUBE.Client.CRRP.GET.ApplicationException".
            var perfe = new Common.Statistics.PerformanceEvent("CUBE.Client.CRRP." + method);

            try
            {
                sin = new MemoryStream();
                Serializer.SerializeToStream(sin, input);
                // Rewound so the node reads the serialized request from its first byte.
                sin.Position = 0;

                if (p?.RequestContent is not null)
                {
                    sin = new ConcatenatedStream(sin, p.RequestContent);
                }

                // The token is null before authentication completes and when no credential is set.
                sout = await node.TransactStream(sin, accesstoken: this._tokenreceived?.AccessToken);

                // The reply is read as object so that an ErrorIndication can be recognized before
                // the type check against R.
                var output = Serializer.DeserializeFromStream<object>(sout);

                if (output is ErrorIndication indication)
                {
                    throw new ApplicationException($"E5123-12: CUBE client {method} transaction error.").ParseSummaryErrorMessage(indication.ErrorMessage);
                }
                else if (!(output is R))
                {
                    throw new ApplicationException($"E5123-13: CUBE client received unexpected [{output}].");
                }

                result = (R)output;

                if (p?.ResponseContent is not null)
                {
                    // The callback must finish reading here, because sout is disposed in the
                    // finally block right after.
                    await p.ResponseContent(sout);
                }
            }
            catch (Exception e)
            {
                error = e;
                perfe.AddEventKey("CUBE.Client.CRRP." + method + "." + error.GetType().Name);
                throw;
            }
            finally
            {
                sout?.Dispose();
                sin?.Dispose();

                perfe.Dispose();

                // Successes are logged only with IO tracing on. Failures are logged with either IO
                // or warning tracing on, at warning severity.
                this.Trace(ShowIO || (error != null && ShowWarnings), error == null ? LogSeverity.debug : LogSeverity.warning, $"M5161-08: CUBE method {method} {(error == null ? "successful" : "failed")}:", input.ToDebugString(), result.ToDebugString(), error);
            }

            return result;
        }

        /// <summary>
        /// Written by Register and cleared at the start of each authentication; TransactAPI reads
        /// the token from here on every request.
        /// </summary>
        private IContingentAccessTicket _ticketreceived = null;
        private AccessTokenInfo _tokenreceived = null;

        public AccessTokenInfo Register(IContingentAccessTicket ticket, AccessTokenInfo token, int options)
        {
            // Stores the latest ticket and token and returns the token unchanged.
            this._ticketreceived = ticket;
            this._tokenreceived = token;

            return token;
        }

        public bool Validate(X509Certificate2 cert, string purpose)
        {
            bool result;

            // Without a custom validator, the host is accepted only if an X509 chain can be built
            // for it, and a rejection is logged at restraint severity.
            if (this.CertificateValidator == null)
            {
                using (var chain = new X509Chain())
                {
                    result = chain.Build(cert);
                }

                this.Trace(!result, LogSeverity.restraint, $"R5161-11: host {cert.Subject.Quote()} was not validated.");
            }
            else
            {
                result = this.CertificateValidator(cert);
            }

            // Only accepted certificates enter the map; the acceptance message is written only
            // when the map's Insert returns true.
            if (result && _certmap.Insert(cert))
            {
                this.Trace(ShowVerbose, LogSeverity.debug, $"R5170-05: CUBE host certificate {cert.Subject.Quote()} accepted.");
            }

            return result;
        }

        #region ICertificateKeyMap.. certificate key map

        private readonly X509CertificateKeyMap _certmap = new X509CertificateKeyMap();

        public X509Certificate2 Lookup(string keyid)
        {
            // Looks up a certificate by key id in the map filled by Validate and Insert.
            return _certmap.Lookup(keyid);
        }

        public bool Insert(X509Certificate2 cert)
        {
            _certmap.Insert(cert);
            return true;
        }

        #endregion

        #region class TransactParameters.. association of indirect parameters

        /// <summary>
        /// RequestContent is streamed after the serialized request. ResponseContent receives the
        /// response stream after the reply object has been read from it.
        /// </summary>
        private class TransactParameters
        {
            public Stream RequestContent;
            public Func<Stream, Task> ResponseContent;
        }

        #endregion
    }
}
