/*
 * Serves the viewer's HTTP API through the StatefulObject event queue. BeginProcessRequest turns
 * each request into an event: GET becomes a GetEvent parsed from path segments, and POST becomes a
 * CallEvent carrying a deserialized ViewerRequest. The event is queued and also returned as the
 * IAsyncResult. For POST, the request's Action picks a ViewerOperation. Its Start task is
 * continued by OperationComplete, which writes a JSON CommandResult and completes the event. For
 * GET, content is streamed from the named contingent's viewer. EndProcessRequest waits on the same
 * event. Building a handler also initialises a serializer and turns on simulator support in the
 * shared contingent manager.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using System.IO;

using QUASADEX.Commands;
using QUASADEX.Converter;

using Communication.Interfaces;
using IHttpAsyncHandler = Communication.Interfaces.IHttpAsyncHandler;

using Common;
using Common.Stateful;

using DRATAVEL.Serialization;

using ELNEVAN.Monitoring.Abstract;
using ELNEVAN.Monitoring.Serialization;
using ELNEVAN.Monitoring.Data;
using ELNEVAN.Monitoring.Operations;
using System.Collections.Generic;

namespace ELNEVAN.Monitoring
{
    public class ContingentViewerWebHandler : StatefulObject, IHttpAsyncHandler
    {
        public bool IsReusable => true;
        public ELNEVANContingentManager CMM => ELNEVANContingentManager.Instance;

        #region Construction
		
        /// <summary>
        /// Besides wiring handlers, each construction calls SELRARIASerializer.Initialize and sets
        /// EnableSimulator on the singleton manager, so these effects apply process-wide.
        /// </summary>
        public ContingentViewerWebHandler()
        { 
            Serializer = new ContingentViewerSerialization();
            AddHandler<CallEvent>(ProcessCall);
            AddHandler<GetEvent>(ProcessGet);
            SELRARIASerializer.Initialize();
            ELNEVANContingentManager.Instance.EnableSimulator = true;
        }
        
		#endregion
		#region Properties
		
		private ContingentViewerSerialization Serializer { get; }

		#endregion
		#region Event-handlers

		/// <summary>
		/// Base for request events: the waitable result that is handed back to the host, plus the
		/// HTTP context. Tag is an optional label.
		/// </summary>
		private abstract class ContextEvent : WaitableEventAsyncResult
		{
            public HttpContextBase Context { get; }
            internal string? Tag;

            public ContextEvent(HttpContextBase context) => Context = context;
		}
        
        /// <summary>
        /// Filled by ParseGET. For a path with no segments other than "api", all three fields stay
        /// null.
        /// </summary>
        private class GetEvent : ContextEvent
        {
            public string? ContingentName;
            public string? ContentIdentifier; // file-name
            public string? Format;

            public GetEvent(HttpContextBase context) : base(context) { }
        }

        /// <summary>
        /// Request starts as an empty ViewerRequest and ParsePOST replaces it with the deserialized
        /// body. Operation is assigned later in ProcessCall.
        /// </summary>
        private class CallEvent : ContextEvent
        {
            public ViewerOperation? Operation { get; set; }
            public ViewerRequest? Request { get; set; }

            public CallEvent(HttpContextBase context) : base(context)
            {
                Request = new ViewerRequest();
                // For example "POST /api/call" for a POST to that path.
                Tag = $"{Context.Request.HttpMethod} {Context.Request.Path}";
            }
            public override string ToString() => GetType().Name;
        }
		#endregion

        #region Implement - IHTTPAsyncHandler

        protected override bool ShowEvents => false;

        /// <summary>
        /// TraceCall writes only when this is true, which as written it is not.
        /// </summary>
        protected bool ShowCalls => false;

        /// <summary>
        /// Logs at debug level, or at warning level when an error is passed. The header holds the
        /// handler, a direction prefix, the quoted operation name, the HTTP method and the error
        /// message.
        /// </summary>
        private void TraceCall(CallEvent e, string prefix, Exception? error = null, object? data = null)
        {
            if (ShowCalls)
                Log
                    .Create(error == null ? LogSeverity.debug : LogSeverity.warning)
                        .WithHeader("[{0,-30}] M4777-16: CUBE viewer {1} {2,-20} {3,-6} {4}",
                                $"{this}", prefix, e.Operation?.ToString()?.SQLIDQuote(), e.Context.Request.HttpMethod, error?.Message)
                        .WithExceptionData(error)
                        .WithFormattedData(data)
                    .Submit();
        }

        /// <summary>
        /// Parsing runs on the calling thread, so an unsupported method, a rejected path segment or
        /// a bad body throws from here before anything is queued. The callback is attached before
        /// queueing, so a fast completion cannot fire before it is registered.
        /// </summary>
        public IAsyncResult BeginProcessRequest(HttpContextBase context, AsyncCallback? cb, object? extraData)
        {
            var appc = ParseRequest(context);
            
            appc.AsyncState = extraData;

            if (cb != null)
                appc.OnComplete += (sender, args) => cb(appc);

            QueueEvent(appc);

            return appc;
        }

        /// <summary>
        /// Accepts only events created by BeginProcessRequest and waits on them through
        /// WaitAndValidate.
        /// </summary>
        public void EndProcessRequest(IAsyncResult result)
        {
            if (result is ContextEvent app)
                app.WaitAndValidate();
            else
                throw new ArgumentException("E4777-04: context event expected.");
        }

        #endregion
        #region POST (default / unspecified domain)

        /// <summary>
        /// After the operation starts, completion is left to OperationComplete. Only failures
        /// before that point, such as an unknown action, complete the event here with a pruned
        /// error.
        /// </summary>
        private void ProcessCall(CallEvent e)
        {
            bool defer = false;
            Exception? error = null;
            try
            {
                var op = e.Operation = OperationCreate(e);

                TraceCall(e, "====>", data: e.Request); 

                // ContinueWith runs whether the task succeeds or faults, so OperationComplete
                // always runs and reads any failure from t.Exception.
                op.Start().ContinueWith(t => OperationComplete(e, t));

                defer = true;
            }
            catch( Exception x)
            {
                error = x.PruneToSignificant();
                Warning(true, "W4777-12: CUBE viewer POST failed:", error);
            }

            if (!defer)
                e.Complete(error);
        }

        /// <summary>
        /// GetWork completes the event itself, so defer is set once it has been called.
        /// </summary>
        private void ProcessGet(GetEvent e)
        {
            bool defer = false;
            Exception? error = null;
            try
            {
                GetWork(e);
                defer = true;
            }
            catch (Exception x)
            {
                error = x.PruneToSignificant();
                Warning(true, "W4783-09: CUBE viewer GET failed:", error);
            }

            if (!defer)
                e.Complete(error);
        }
        #endregion

        #region POST - Operation

        /// <summary>
        /// Maps the request's Action string to a new operation that shares the same request, for
        /// example "node-listing" to NodeListingOperation. Any other action throws
        /// NotSupportedException.
        /// </summary>
        private ViewerOperation OperationCreate(CallEvent e)
        {           
            var action = e.Request!.Action;
            switch (action)
            {              
                case "contingent-listing": return new ContingentListing { Request = e.Request };
                case "contingent-connect": return new ContingentConnect { Request = e.Request };
                case "contingent-overview": return new ContingentOverviewOperation { Request = e.Request };
                case "simulator-start": return new SimulatorStart { Request = e.Request };
                case "node-listing": return new NodeListingOperation { Request = e.Request };
                case "connection-listing": return new ConnectionListingOperation { Request = e.Request };                 
                default:
                    throw new NotSupportedException($"E4777-13: CUBE viewer action " +
                        $"{e.Request.Action.Quote()} was not supported.");
            }
        }

        /// <summary>
        /// The status is always completed. An operation failure sets HasErrors and adds an error
        /// item ahead of any results the operation produced. Once the JSON is written, error is
        /// cleared, so the HTTP request fails only if building or writing the response throws.
        /// Serialize closes the output stream because leaveopen is false.
        /// </summary>
        private void OperationComplete(CallEvent e, Task t)
        {
            
            HttpResponseBase r = e.Context.Response;
            ViewerOperation op = e.Operation!;
            CommandResult cmdres = new CommandResult();
            cmdres.Status = CommandStatusCode.completed;
            Exception? error = null;
            try
            {
              
                var x = t.Exception;
                if (x != null)
                {
                    error = x.PruneToSignificant();
                    cmdres.HasErrors = true;
                    cmdres.Items.Add(ErrorInfoBasicConverter.GetErrorInfo(error));
                }

                cmdres.Items.AddRange(op.Results);

                r.ContentType = "application/json";
                Serializer.Serialize(cmdres, r.OutputStream, false);
                TraceCall(e, "<====", error, cmdres);
                error = null;
            }
            catch (Exception x)
            {
                error = x.PruneToSignificant();
            }
            e.Complete(error);
        }

        #endregion
        #region GET
        /// <summary>
        /// Chooses by the parsed path: a contingent name streams that contingent's content; with no
        /// name and no identifier, a plain-text ready message is written. Errors are logged and
        /// passed to Complete.
        /// </summary>
        private async Task GetWork(GetEvent e)
        {
            Stream? content = null;
            var response = e.Context.Response;
            Exception? error = null;
            try
            {
                if (e.ContingentName != null)
                {
                    var viewer = CMM.GetViewer(e.ContingentName);
                    Trace(true,
                        "M4783-12: CUBE viewer GET parameters:",
                        new
                        {
                            Contingent = e.ContingentName,
                            Content = e.Format,
                            Path = e.Context.Request.Path
                        }.ToDebugString());

                    // The reader is fetched for the identifier and format, and its content type is
                    // set on the response before any bytes are written.
                    var reader = await viewer.GetContentReader(e.ContentIdentifier, e.Format);

                    response.ContentType = reader.ContentType;

                    await reader.Read(response.OutputStream);
                }
                else if (e.ContentIdentifier != null)
                {
                    throw new NotImplementedException($"R4783-10: TODO: get general content");
                }
                else
                {
                    response.ContentType = "text/plain";
                    response.Write($"M4784-13: CUBE contingent viewer API ready.");
                }
            }
            catch (Exception x)
            {
                error = x.PruneToSignificant();
                Warning(true, $"W4783-11: CUBE viewer GET failed: {error.Message}", error);
            }
            finally
            {
                content?.Dispose();
            }

            e.Complete(error);
        }
        #endregion

        #region Implement - Request
        
        /// <summary>
        /// Only GET and POST are accepted; any other method throws before an event exists.
        /// </summary>
        private ContextEvent ParseRequest(HttpContextBase context)
        {
            ContextEvent result;
            var method = context.Request.HttpMethod;
            switch (method)
            {
                case "GET": 
                    result = ParseGET(context);
                    break;
                case "POST": 
                    result = ParsePOST(context);
                    break;
                default: throw new NotSupportedException($"E4777-09: CUBE viewer method unsupported.");
            }
            return result;
        }

        /// <summary>
        /// The body must deserialize to a ViewerRequest; any other resolved object is rejected.
        /// </summary>
        private ContextEvent ParsePOST(HttpContextBase context)
        {
            CallEvent result = new CallEvent(context);
            var request = Serializer.Deserialize(context.Request.InputStream);
            if (request is ViewerRequest x)
                result.Request = x;
            else throw new NotSupportedException($"E4777-09: CUBE viewer argument [{request}] unsupported.");

            return result;

        }
        
        /// <summary>
        /// Example: "/api/alpha/nodes.json" splits into "api", "alpha" and "nodes.json". "api" is
        /// skipped wherever it appears. "alpha" becomes ContingentName if it passes host-name
        /// validation, and otherwise the call throws. "nodes.json" sets ContentIdentifier "nodes"
        /// and Format ".json", with the dot kept. Each later segment overwrites both fields, so the
        /// last one wins.
        /// </summary>
        private ContextEvent ParseGET(HttpContextBase context)
        {
            GetEvent result = new GetEvent(context);
            var segments = context.Request.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in segments)
            {
                if (s == "api")
                    continue;
                if (result.ContingentName != null)
                {
                    result.ContentIdentifier = Path.GetFileNameWithoutExtension(s);
                    result.Format = Path.GetExtension(s);
                }
                else if (NameValidation.ValidateHostName(s))
                    result.ContingentName = s;
                else throw new ArgumentException($"E4783-08: segment " +
                    $"{s.Quote()} was not accepted.");
            }
            return result;
         }

        #endregion
    }
}
