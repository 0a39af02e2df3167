/*
 * Runs a network service that answers resolver requests by checking the sender's access, splitting
 * the request into one work item per element and queuing those items as events. Each element is
 * handled as a publication, revocation or lookup against the service catalog. Publications and
 * revocations are forwarded to the adapters the catalog returns while the hop limit allows, and
 * lookups go to the other publication-scope adapter bindings. Forwarded requests wait in a pending
 * table, keyed by recipient and request timestamp, until a matching response or status message
 * arrives. A request's response is dispatched once its context reports completion.
 */
using Common;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Services.Abstract;
using BRIVOTEC.Network.Services.Resolver;
using BRIVOTEC.Network.Services.Resolver.Abstract;
using BRIVOTEC.Network.Services.Resolver.Contexts;
using BRIVOTEC.Security.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Network.Services
{
    public class ServiceResolver
        : NetworkServiceBase
    {
        public ServiceResolver(INetworkAdapter adapter)
            : base(adapter)
        {
            // The catalog label is this service's address, so catalog traces show which resolver
            // they come from.
            Catalog = new ServiceCatalog(Adapter) { Label = Address };
            // Pending forwards keyed by TransactionKey; responses and status messages are matched
            // against it through DeriveTransactionKey.
            _forwardpending = new Dictionary<string, ForwardContext>();

            // --

            AddHandler<ElementContext>(ProcessElement);
            // Handles ForwardContext events, which the publication, revocation and lookup paths
            // queue.
            AddHandler<ForwardContext>(ProcessForward);
            // Handles RequestContext events, which the Completed handler in ReceiveRequest queues.
            AddHandler<RequestContext>(ProcessRequest);
        }

        //  Properties:

        public IServiceCatalog Catalog { get; }

        /// <summary>
        /// Only shown in ToString, so it appears in trace headers.
        /// </summary>
        public string Tag { get; set; }

        //  Object overrides:

        public override string ToString()
        {
            return GetType().Name + "(" + Tag + ")";
        }

        //  Operation

        private readonly Dictionary<string, ForwardContext> _forwardpending;

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(ServiceResolver));

        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(ServiceResolverEventsTraceFlag));

        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(ServiceResolverIOTraceFlag));

        /// <summary>
        /// Logs one message with its sender, recipient and only the low four decimal digits of its
        /// timestamp ticks, e.g. 1234567 shows as 4567.
        /// </summary>
        protected void TraceIO(string prefix, Message message)
        {
            if (ShowIO)
            {
                Log.Create(LogSeverity.network).WithHeader(
                    "[{0,-30}] {1,-5} <{2}|{3}|{4}> [{5,-30}]:", this, prefix,
                    message.Sender.ToPrintableString(), message.Recipient.ToPrintableString(), message.Timestamp.Ticks % 10000, message
                ).WithData(message.ToDebugString()).Submit();
            }
        }

        private NetworkStatusMessage CreateForwardRequest(ForwardContext context)
        {
            var request = context.RequestMessage;

            // The context's own request message is changed and reused, so it now names this
            // adapter as sender.
            request.Sender = Adapter.LocalAddress;

            return request;
        }

        public void Start()
        {
            // Until bound, the adapter does not route messages to Transact.
            Adapter.Bind(this, BindAction.Bind);
        }

        /// <summary>
        /// An iterator method: none of its body runs until the caller enumerates the result. At
        /// most one message is produced, a RequestUnsupported status for requests of an unknown
        /// type.
        /// </summary>
        public override IEnumerable<Message> Transact(Message message)
        {
            bool unsupported = false;

            if (message.IsRequest)
            {
                if (message is NetworkStatusMessage request)
                {
                    // Request exceptions from access or content checks are not caught here and
                    // reach the enumerating caller.
                    ReceiveRequest(request);
                }
                else if (message is TransmissionStatusMessage)
                {
                    //  Ignore stray status messages

                }
                else
                {
                    Warning("W3988-10: CUBE.NET service request [" + message + "] ignored.");

                    unsupported = true;
                }
            }
            else
            {
                if (message is NetworkStatusMessage response)
                {
                    ReceiveResponse(response);
                }
                else if (message is TransmissionStatusMessage || message is ServiceStatusMessage)
                {
                    // Transmission and service status messages both end a pending forward as
                    // failed.
                    ReceiveStatus(message);
                }
                else
                {
                    // A response of any other type is only logged; no reply is produced for
                    // responses.
                    Warning("W4034-13: service resolver ignored response [" + message + "].");
                }
            }

            // --

            if (unsupported)
            {
                yield return NetworkMessageFactory.CreateServiceStatusMessage(
                    Adapter, message,
                    ServiceStatusCode.RequestUnsupported,
                    "M4062-12: service resolver did not support [" + message + "]."
                );
            }
        }

        /// <summary>
        /// Access is checked before any element is queued, so a denied request does no catalog
        /// work. Content that is not a resolver element aborts the whole request with
        /// NotSupportedException.
        /// </summary>
        private void ReceiveRequest(NetworkStatusMessage request)
        {
            TraceIO("M5067-03: sr-Q>", request);

            // --

            var elements = new List<ServiceResolverElement>();

            AccessCheck(request);

            if (request.Contents != null)
            { 
                foreach (var content in request.Contents)
                { 
                    if (content is ServiceResolverElement element)
                    {
                        elements.Add(element);
                    }
                    else
                    { 
                        throw new NotSupportedException("E4028-15: service resolver argument [" + content + "] was not accepted.");
                    }
                }
            }

            // --

            var context = new RequestContext(request,
                elements.Select(e => new ElementContext(e))
            );

            // Subscribed before any element is queued, so completion cannot be missed; the
            // completed context is queued again and ProcessRequest dispatches its response.
            context.Completed += (sender, args) => QueueEvent(sender);

            // --

            if (context.HasElements)
            {
                foreach (var element in context.Elements)
                {
                    QueueEvent(element);
                }
            }
            else
            {
                // With no elements the request completes at once, so the sender still gets an
                // answer.
                context.SetComplete(null);
            }
        }

        private void ReceiveResponse(NetworkStatusMessage response)
        {
            TraceIO("M5067-03: sr-R>", response);

            // --

            var key = DeriveTransactionKey(response);

            // The key must equal the TransactionKey stored by RegisterForwardRequest, or the
            // response is treated as unmatched.
            if (_forwardpending.TryGetValue(key, out var context))
            {
                context.ApplyResponse(response);

                // Removed after the response is applied, so a duplicate response for the same key
                // is reported as unmatched.
                ClearForwardRequest(context);
            }
            else
            {
                Warning(true, "W4851-12: response message unmatched.");
            }
        }

        private string DeriveTransactionKey(Message response)
        {
            // A recipient printing as A with request ticks 5 gives "A:5"; a null recipient gives
            // ":5".
            return response.Recipient?.ToString() + ":" + response.RequestTimestamp.Ticks.ToString();
        }

        private void ReceiveStatus(Message message)
        {
            TraceIO("E5098-08: sr-R#", message);

            // --

            var key = DeriveTransactionKey(message);

            if (_forwardpending.TryGetValue(key, out var context))
            {
                Exception exception;

                // The exception type reflects the status kind: a transport failure or a rejection
                // by the remote service.
                if (message is TransmissionStatusMessage tsm)
                    exception = new TransmissionErrorException(tsm.StatusCode, "E5098-08: service resolver request failed.");
                else if (message is ServiceStatusMessage ssm)
                    exception = new ServiceStatusException(ssm.StatusCode, "E5198-15: service resolver request rejected.");
                else
                    exception = new ApplicationException("E5198-16: service resolver error response.");
                
                context.SetFailed(exception);

                ClearForwardRequest(context);
            }
            else
            {
                Warning(true, "W5098-07: transmission status message unmatched.");
            }
        }

        /// <summary>
        /// Only completed contexts are dispatched; dispatch errors are logged and not rethrown, so
        /// the event loop keeps running.
        /// </summary>
        private void ProcessRequest(RequestContext context)
        {
            try
            {
                if (context.IsCompleted)
                {
                    TraceIO("M5067-03: <R-sr", context.Response);

                    Adapter.Dispatch(context.Response, null);
                }
            }
            catch (Exception e)
            {
                Warning("W4034-12: response generation error:", e);
            }
        }

        private void ProcessElement(ElementContext context)
        {
            try
            {
                // The element is handed to the handler for its action; each handler completes the
                // element itself.
                switch (context.Request.Action)
                {
                    case ServiceResolverAction.Publication:

                        Publication(context);

                        break;

                    case ServiceResolverAction.Revoke:

                        Revocation(context);

                        break;

                    case ServiceResolverAction.Lookup:

                        Lookup(context);

                        break;

                    default:

                        // Unknown actions are caught below and complete the element with this
                        // exception.
                        throw new NotSupportedException("E2028-16: service resolver action [" + context.Request.Action.ToString() + "] was not supported.");
                }
            }
            catch (Exception e)
            {
                Warning(true, "W4047-11: service resolver element [" + context + "] failed [" + e.GetType().Name + "]:\n" + e.ToSummaryString(), e);

                // Completing with the error still lets the owning request finish instead of
                // waiting on this element.
                context.SetComplete(e);
            }
        }

        private void ProcessForward(ForwardContext context)
        {
            try
            {
                var request = CreateForwardRequest(context);

                // Registered before dispatch, so a response that arrives during or right after
                // Dispatch can be matched.
                RegisterForwardRequest(context);

                Adapter.Dispatch(request, null);
            }
            catch (Exception e)
            { 
                // A failure to build or send completes the forward with the error.
                context.SetComplete(e);
            }
        }

        private void RegisterForwardRequest(ForwardContext context)
        {
            // The indexer overwrites an older pending forward with the same key instead of
            // throwing.
            _forwardpending[context.TransactionKey] = context;
        }

        private void ClearForwardRequest(ForwardContext context)
        {
            _forwardpending.Remove(context.TransactionKey);
        }

        /// <summary>
        /// Senders on the local adapter, or with the same public key identifier, skip the checks.
        /// Any other sender needs a certificate, and every resolver element's action must be
        /// allowed by its permissions. All denials are collected and thrown as one
        /// NetworkAccessException.
        /// </summary>
        private void AccessCheck(NetworkStatusMessage request)
        {
            var errors = new List<Exception>();

            var granted = new HashSet<ServiceResolverAction>();

            NetworkAddress sender = request.Sender;

            if (!Adapter.IsLocalAddress(sender) && !(sender.PublicKey.KeyIdentifier == Adapter.LocalAddress.PublicKey.KeyIdentifier))
            {
                CubeNetCertificate sendercert = sender.Certificate;

                // Thrown directly, so a missing certificate is not wrapped with the other errors.
                if (sendercert == null)
                {
                    throw new ArgumentException("E5198-10: sender " + request.Sender + " certificate required.");
                }

                //

                foreach (var element in request.Contents)
                {
                    if (element is ServiceResolverElement srm)
                    { 
                        if (AccessActionCheck(sendercert, srm.Action))
                        {
                            granted.Add(srm.Action);
                        }
                        else
                        {
                            errors.Add(new ApplicationException("E5198-14: service dispatcher " + srm.Action.ToString() + " access not granted."));
                        }
                    }
                    else
                    { 
                        // Null contents are skipped here, while any other non-resolver content
                        // counts as an access error.
                        if (element == null)
                        {
                            continue;
                        }
                        else
                        { 
                            errors.Add(new ArgumentException("E5198-09: element " + element.GetType().Name.SQLIDQuote() + " was not supported."));
                        }
                    }
                }
            }

            // --

            if (errors.Any())
            {
                var exception = new NetworkAccessException("E5198-04: service dispatcher access denied.", errors);

                Warning(true, "E5198-04: service dispatcher sender " + sender.ToPrintableString() + " access denied:", exception);

                throw exception;
            }
            else
            { 
                Trace(Verbose, LogSeverity.debug, "R5198-07: service dispatcher access granted to " + sender.ToPrintableString() + ".");
            }
        }

        private bool AccessActionCheck(CubeNetCertificate sendercert, ServiceResolverAction action)
        {
            // An action with no listed permissions yields an empty sequence, so Any below is false
            // and access is refused.
            var required = ConvertResolverActionPermissionRequirements(action);

            if (required != null)
            {
                var granted = ACL.GetPermissions(sendercert);

                // One matching permission is enough: a Lookup is allowed with either read or
                // write.
                return required.Any(g => granted.Contains(g));
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Lookup needs read or write, while Publication and Revoke need write; any other action
        /// lists nothing.
        /// </summary>
        private static IEnumerable<string> ConvertResolverActionPermissionRequirements(ServiceResolverAction action)
        {
            switch (action)
            {
                case ServiceResolverAction.Lookup:
                    yield return "read";
                    yield return "write";
                    break;
                case ServiceResolverAction.Publication:
                case ServiceResolverAction.Revoke:
                    yield return "write";
                    break;
            }
        }

        /// <summary>
        /// Writes the endpoints into the catalog, then forwards the publication to each returned
        /// adapter other than this one while hops remain. Missing endpoints are answered with
        /// BindingsUnavailable instead of an exception.
        /// </summary>
        private void Publication(ElementContext context)
        {
            ServiceResolverElement element = context.Request;

            ServiceResolverStatusCode status = ServiceResolverStatusCode.Successful;

            //

            if (element.Endpoints != null)
            {   
                // ServiceNameException from name validation is caught in ProcessElement and
                // completes the element with it.
                CatalogResult result = Catalog.Write(element);

                //

                context.WasModified |= result.Modified;
            
                //

                if (context.Hop < element.MaximumDepth)
                {
                    // Forwarding stops at the depth limit; with MaximumDepth 2, hops 0 and 1
                    // forward and hop 2 does not.
                    foreach (ServiceAdapterEntry entry in result.Forwards)
                    {
                        // Don't send to self:

                        if (entry.AdapterAddress != Address)
                        {
                            // Skipping this resolver's own address keeps a publication from being
                            // forwarded back to itself.
                            QueueEvent(new PublishForwardContext(context, entry));
                        }
                    }
                }
            }
            else
            { 
                Warning(true, "W4122-01: service publication was missing endpoints.");

                status = ServiceResolverStatusCode.BindingsUnavailable;
            }

            //  Finish up responding to the request.

            context.Status = status;
            
            // Completes at once; forwards run as separate events and do not delay this element's
            // reply.
            context.SetComplete(null);
        }

        /// <summary>
        /// Removes the services from the catalog and forwards the revocation to the returned
        /// adapters like a publication. The element reports Successful even when nothing was
        /// removed.
        /// </summary>
        private void Revocation(ElementContext context)
        {
            ServiceResolverElement element = context.Request;

            ServiceResolverStatusCode status = ServiceResolverStatusCode.Successful;

            //
            
            CatalogResult result = Catalog.Write(element);

            //

            if (context.Hop < element.MaximumDepth)
            {
                foreach (ServiceAdapterEntry entry in result.Forwards)
                {
                    // Don't send to self:

                    if (entry.AdapterAddress != Address)
                    {
                        QueueEvent(new PublishForwardContext(context, entry));
                    }
                }
            }

            // --

            // Still need to tell the client that we processed the request

            context.Status = status;

            context.SetComplete(null);
        }

        /// <summary>
        /// Answers from the local catalog and, when MaximumDepth is above zero, also forwards the
        /// lookup to every other publication-scope adapter binding. Any exception while reading or
        /// forwarding is reported as InvalidServiceName.
        /// </summary>
        private void Lookup(ElementContext context)
        {
            ServiceResolverElement element = context.Request;

            ServiceResolverStatusCode status = ServiceResolverStatusCode.Successful;

            // --

            Exception exception = null;

            try
            {
                // Materialised right away, so the lazy catalog read runs inside this try block.
                context.Endpoints = Catalog.Read(element.ServiceName).ToList();

                // --

                if (0 < element.MaximumDepth)
                {
                    // Derive ServiceResolver addresses:

                    var remoteAddresses = new HashSet<NetworkAddress>(Adapter.GetAdapterBindings(BindScope.Publication).Select(e => e.AdapterAddress));

                    // Removing this resolver's own address also tells whether it was among the
                    // bindings.
                    bool container = remoteAddresses.Remove(Address);

                    // One forward context per remote address, so each remote has its own pending
                    // entry.
                    if (remoteAddresses.Any())
                    {
                        Trace(Verbose, "R4034-14: lookup forward to " + remoteAddresses.Count() + " address(es) ...");

                        foreach (var remote in remoteAddresses)
                            QueueEvent(new LookupForwardContext(context, element, new[] { remote }));
                    }
                    else if (!container) // logical cache only
                    {
                        // No remote bindings and not bound itself: the lookup fails with
                        // BindingsUnavailable. When only its own binding exists, local results are
                        // returned without error.
                        Warning(ShowWarnings, "W4034-54: lookup addresses unavailable, NOT forwarding.", element.ToDebugString());

                        exception = new ServiceLookupException("E4034-54: lookup addresses unavailable, NOT forwarding.");

                        status = ServiceResolverStatusCode.BindingsUnavailable;
                    }
                }
            }
            catch (Exception e)
            {
                status = ServiceResolverStatusCode.InvalidServiceName;

                exception = e;
            }

            // --

            context.Status = status;

            // A null exception completes the element normally with the local endpoints.
            context.SetComplete(exception);
        }
    }
}
