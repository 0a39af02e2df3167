/*
 * Exposes the CUBE repository operations as static methods: attach, delete, get, head, manifest,
 * query, put, retain, status and subscribe. Each method checks the call context and the ticket's
 * permission level, then passes the work to the context's data adapter (DA), local stream
 * repository (LSR) or dispatcher. Most operations wrap their work in a DriverCallContext. Its
 * constructor opens a performance event, and its SetComplete, called from the finally block,
 * disposes that event and passes request, response and error to TraceCall. Every operation records
 * a caught exception for that trace and then rethrows it.
 */
using DORLERIA;
using DORLERIA.Security;
using DORLERIA.Streams.Data;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Exceptions;
using DRATAVEL.Exceptions.Abstract;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Network.Services;
using DRATAVEL.SQL;
using Common;
using Common.Statistics;
using Newtonsoft.Json;
using Security.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DRATAVEL.Network
{
    /// <summary>
    /// CUBE function driver.
    /// </summary>
    /// <design>
    /// <para>CUBE's call logic is performed by several cooperating classes. Conceptually, the
    /// <see cref="CUBEFunctionDriver"/> class provides the public API for this logic, in a way
    /// that is isolated from any particular conduit, such as HTTP or REST. A given implementation
    /// of the <see cref="IFunctionCallContext"/> interface supplies the persistence and transport
    /// tasks. This software engineering pattern permits the general CUBE code to be tested more
    /// easily than if the code required particular external tools or conduits.</para>
    ///
    /// <para>As a rule of thumb, all per-request logic should be implemented in the function driver.
    /// The host together with the database adapter provide application services and persistence,
    /// respectively.</para>
    ///
    /// <para>This general implementation is largely done by the individual methods defined on the
    /// static class CUBEFunctionDriver.</para>
    /// </design>
    public static class CUBEFunctionDriver
    {
        /// <summary>
        /// Row count that ValidateQueryParameters applies when a query asks for zero rows (Fetch ==
        /// 0).
        /// </summary>
        public static Int32 QueryFetchDefault { get { return 10; } }

        // - - - - - - which  logging  output  should  be  used

        static Boolean ShowIO { get { return ClassTrace.IsTraceEnabled(typeof(DRATAVELFunctionTraceFlag)); } }

        static Boolean ShowVerbose { get { return ClassTrace.IsTraceEnabled(typeof(DRATAVELVerboseTraceFlag)); } }

        /// <summary>
        /// Verbose tracing also turns on warnings, so access denials and ATTACH item failures are
        /// logged when either flag is set.
        /// </summary>
        static Boolean ShowWarnings { get { return ShowVerbose || ClassTrace.IsTraceEnabled(typeof(DRATAVELWarningsTraceFlag)); } }

        // - - - - - - -  tracing - for use by all functions

        public static void TraceCall(IFunctionCallContext fcc, String method, object request, Object response, Exception error)
        {
            // replace exception with pruned exception

            if (ShowIO || ShouldTraceError(error))
            {
                // Pruning happens only when a log entry will be written, so untraced calls skip
                // it; only the local variable is replaced.
                error = error?.PruneToSignificant();

                // Prefix identifying the host context, padded to 30 characters so the method
                // columns line up; it is empty when the context has no HC.
                var hcc = fcc.HC != null ? "[" + fcc.HC.ToString().PadRight(30) + "] " : String.Empty;

                // Successful calls log at debug and failed ones at warning; the error's type name
                // is quoted, and the ticket's user name is included when a ticket exists.
                Log.Create(error == null ? LogSeverity.debug : LogSeverity.warning)
                   .WithHeader("{0}M4838-13: CUBE method {1,-12} {2,5} {3} {4}", hcc,
                        method, error == null ? "OK" : "error", fcc.Ticket?.UserName,
                        error?.GetType().Name.SQLIDQuote())
                   .WithFormattedData(request)
                   .WithFormattedData(response)
                   .WithFormattedData(fcc.Ticket)
                   .WithExceptionData(error)
                   .Submit();
            }
        }

        /// <summary>
        /// Merges per-item error messages into one exception for tracing. A thrown error always
        /// wins, and messages are used only when none was thrown. For example, no thrown error with
        /// messages "a" and "b" gives an AggregateException with two inner exceptions, while an
        /// empty or null list leaves the result null.
        /// </summary>
        static Exception ExtractError(Exception error, IEnumerable<String> othererrors = null)
        {
            if (error == null && othererrors != null && othererrors.Any())
            {
                error = new AggregateException(othererrors.Select(e => new Exception(e)));
            }

            return error;
        }

        /// <summary>
        /// Decides whether a failed call is logged even when IO tracing is off: access denials only
        /// under warnings or verbose tracing, any other error always, and a null error never.
        /// </summary>
        static Boolean ShouldTraceError(Exception error)
        {
            if (error is CubeAccessException)
            {
                return ShowWarnings;
            }
            else if (error != null)
            {
                return true;
            }

            return false;
        }

        #region Helper methods and classes

        /// <summary>
        /// Used in all functions.
        /// </summary>
        static void Check(Boolean condition, String message = null)
        {
            // Throws ApplicationException with the given message, or with a generic driver message
            // when none is given; callers use it for preconditions on contexts, keys and inline
            // content.
            if (!condition)
            {
                throw new ApplicationException(message ?? "E4509-22: CUBE function driver check failed.");
            }
        }

        /// <summary>
        /// Verifies the context and the three members that later calls dereference; the context
        /// test runs first, so the remaining checks never touch a null context.
        /// </summary>
        static void CheckFCC(IFunctionCallContext fcc)
        {
            // constraints

            Check(fcc != null, "E4751-09: CUBE function call-context required.");
            Check(fcc.Ticket != null, "E4751-12: CUBE function ticket required.");
            Check(fcc.LSR != null, "E4751-13: CUBE function local stream repository required.");
            Check(fcc.DispatcherR != null, "R5205-04: CUBE.REPO dispatcher required.");
        }

        /// <summary>
        /// A content key must be exactly one SHA-256 digest long. A null array yields a null
        /// length, which also fails the test and raises ArgumentException.
        /// </summary>
        static void CheckContentKey(Byte[] argument)
        {
            if (argument?.Length != ByteLength.SHA256Digest)
            {
                throw new ArgumentException("E4915-03: content-key malformed.");
            }
        }

        /// <summary>
        /// Asks the repository dispatcher whether the ticket holds the given level; a refusal
        /// becomes a CubeAccessException, which ShouldTraceError logs only when warnings are
        /// enabled.
        /// </summary>
        public static void CheckAccess(IFunctionCallContext fcc, PermissionLevel level)
        {
            // host access rights for the given ticket

            if (!fcc.DispatcherR.CheckAccess(fcc.Ticket, level))
            {
                throw new CubeAccessException("E4914-04: CUBE host access [" + level.ToString() + "] user " + fcc.Ticket.UserName.Quote() + " denied.");
            }
        }

        // This class is used as a scope-block to channel all the data needed to record the
        // performance metrics and to trace all IO of a call.

        class DriverCallContext
        {
            private IFunctionCallContext _fcc;
            private object _request;
            /// <summary>
            /// Upper-case method label, used both in the performance event name and as the method
            /// column of the trace.
            /// </summary>
            public String _method;

            /// <summary>
            /// Performance event created by the constructor and disposed in SetComplete, which
            /// operations call from their finally blocks.
            /// </summary>
            private PerformanceEvent _perfe;

            /// <summary>
            /// When no method name is given, it is derived from the request type. A QueryRequest
            /// becomes "Query" after the suffix is trimmed and then "QUERY", giving the event name
            /// "CUBE.Respository.QUERY". A null request throws ArgumentNullException before any
            /// event is created.
            /// </summary>
            public DriverCallContext(IFunctionCallContext fcc, object request, String method = null)
            {
                // constraints

                _fcc = fcc;
                _request = request ?? throw new ArgumentNullException();

                // principal properties

                _method = method ?? request.GetType().Name.TrimSuffix("Request").ToUpper();

                // performance metrics

                _perfe = new PerformanceEvent("CUBE.Respository." + _method);
            }

            /// <summary>
            /// On failure, an extra event key carrying the exception type is added before disposal,
            /// e.g. "CUBE.Respository.PUT.IOException", so failures are recorded per type; tracing
            /// runs after the event is disposed.
            /// </summary>
            public void SetComplete(object response, Exception error)
            {
                if (error != null)
                {
                    _perfe.AddEventKey("CUBE.Respository." + _method + "." + error.GetType().Name);
                }

                _perfe.Dispose();

                // I/O tracing logic

                TraceCall(_fcc, _method, _request, response, error);
            }
        }
        #endregion

        #region Functions

        // - - -  ATTACH

        public static AttachResponse Attach(IFunctionCallContext fcc, AttachRequest request)
        {
            // Nullable locals let the finally block run when validation fails before any response
            // exists.
            AttachResponse? response = null;
            Exception? error = null;

            var tc = new DriverCallContext(fcc, request, "ATTACH");

            try
            {
                CheckFCC(fcc);
                // At least one attach item is required; an empty or null list fails before any
                // access check.
                Check(request.Parameters != null && 0 < request.Parameters.Count, "E4267-08: CUBE method ATTACH parameters required.");

                // check that the ticket has write access

                CheckAccess(fcc, PermissionLevel.AttachmentWrite);

                // validate the anchor key

                var anchorkey = ValidateAnchorKey(request.AnchorKey);

                // produce result by iteration

                response = new AttachResponse();
                response.AnchorKey = anchorkey;

                // Each item is attached on its own. AttachOne turns its own failure into a Failed
                // result, so one bad item does not stop the rest, and the results keep the request
                // order.
                foreach (var p in request.Parameters)
                {
                    var result = AttachOne(fcc, anchorkey, p);
                    response.WithResult(result);
                }

                // Runs only after every item has been processed, and is skipped when the
                // dispatcher or its job manager is absent.
                fcc.Dispatcher?.JobManager?.Synchronize();
            }
            catch (Exception x)
            {
                error = x;
                throw x.PreserveStackTrace();
            }
            finally
            {
                // When nothing was thrown, the error messages of failed items are merged into an
                // aggregate exception for the trace only; the response is still returned normally.
                error = ExtractError(error, response?.Results?.Select(r => r.ErrorMessage).OfType<String>());
                tc.SetComplete(response, error);
            }

            return response;
        }

        /// <summary>
        /// Traces directly through TraceCall with a fixed DELETE label instead of through a
        /// DriverCallContext, so no performance event is recorded for this operation.
        /// </summary>
        public static DeleteResponse Delete(IFunctionCallContext fcc, DeleteRequest request)
        {
            Exception? error = null;
            DeleteResponse? response = null;

            try
            {
                CheckFCC(fcc);
                CheckAccess(fcc, PermissionLevel.ContentWrite);

                // Deletion itself, including what gets removed, is left entirely to the data
                // adapter.
                response = fcc.DA.Delete(request);
            }
            catch (Exception x)
            {
                error = x;
                throw x.PreserveStackTrace();
            }
            finally
            {
                TraceCall(fcc, "DELETE", request, response, error);
            }

            return response;
        }

        // - - -  GET

        public static Stream Get(IFunctionCallContext fcc, GetRequest request)
        {
            Stream result = null;

            Exception error = null;
            // The method label is derived from the request type name.
            var tc = new DriverCallContext(fcc, request);
            var p = request.Parameters;

            try
            {
                CheckFCC(fcc);
                // The key format is checked before access, so a malformed key fails with
                // ArgumentException whatever the caller's permissions.
                CheckContentKey(p.ContentKey);
                CheckAccess(fcc, PermissionLevel.ContentRead);

                // The stream from the local repository is returned to the caller still open; the
                // trace records no response, so stream content is never logged.
                result = fcc.LSR.ReadFile(p.ContentKey);
            }
            catch (Exception x)
            {
                error = x;
                throw x.PreserveStackTrace();
            }
            finally
            {
                tc.SetComplete(null, error);
            }

            return result;
        }

        // - - -  HEAD

        public static HeadResponse Head(IFunctionCallContext fcc, HeadParameters request)
        {
            Exception error = null;
            HeadResponse response = null;

            var tc = new DriverCallContext(fcc, request, "HEAD");

            try
            {
                CheckFCC(fcc);
                CheckContentKey(request.ContentKey);
                CheckAccess(fcc, PermissionLevel.ContentRead);

                response = new HeadResponse();
                // Exists reports whether the local repository holds the key; the second argument
                // is passed as null.
                response.Exists = fcc.LSR.Head(request.ContentKey, null);
            }
            catch (Exception x)
            {
                error = x;
                throw x.PreserveStackTrace();
            }
            finally
            {
                tc.SetComplete(response, error);
            }

            return response;
        }

        /// <summary>
        /// Handles two optional parts of one request: a single-key existence test and a batch key
        /// check. The response starts non-null so the batch part can fill it even without
        /// single-key parameters. With both parts absent, an empty response is returned.
        /// </summary>
        public static HeadResponse Head(IFunctionCallContext fcc, HeadRequest request)
        {
            Exception error = null;
            HeadResponse response = new HeadResponse();

            var tc = new DriverCallContext(fcc, request, "HEAD");

            try
            {
                CheckFCC(fcc);

                var parameters = request.Parameters;
                if (parameters != null)
                {
                    CheckContentKey(parameters.ContentKey);
                    CheckAccess(fcc, PermissionLevel.ContentRead);

                    // Replaces the initial response; the batch part below then adds to this new
                    // instance.
                    response = new HeadResponse();
                    response.Exists = fcc.LSR.Head(parameters.ContentKey, null);
                }

                var keyset = request.KeysToCheck;
                if (keyset != null)
                {
                    // Access is checked again here so that a batch-only request is still gated;
                    // with both parts present, the check simply runs twice.
                    CheckAccess(fcc, PermissionLevel.ContentRead);

                    // KeysExisting carries the keys this host lacks: the publisher uploads exactly these.
                    response.KeysExisting = new StreamKeySet();
                    // Each key costs one local lookup. For keys A, B and C where only B is stored,
                    // the list becomes A and C.
                    response.KeysExisting.StreamKeys = keyset.StreamKeys.Where(k => !fcc.LSR.Head(k, null)).ToList();
                }
            }
            catch (Exception x)
            {
                error = x;
                throw x.PreserveStackTrace();
            }
            finally
            {
                tc.SetComplete(response, error);
            }

            return response;
        }

        // - - -  MANIFEST

        public static ManifestResponse Manifest(IFunctionCallContext fcc, ManifestRequest request)
        {
            Exception error = null;
            ManifestResponse response = null;

            var tc = new DriverCallContext(fcc, request);

            try
            {
                CheckFCC(fcc);

                // A missing action defaults to register, which is the only accepted action; any
                // other value fails with ArgumentException.
                var action = request.Action ?? "register";

                response = new ManifestResponse();

                if (action == "register")
                {
                    string? c = request.ContentType;
                    // Blank or whitespace-only content types are treated as missing.
                    c = (String.IsNullOrWhiteSpace(c) ? null : c);
                    if (c == null)
                    {
                        throw new ArgumentException("E4937-07: content-type required.");
                    }

                    // Dispatch is by exact, case-sensitive string match on the content type.
                    switch (c)
                    {
                        case "quasadex/gmc-4537-09":
                            CUBEGroupManagement.RegisterGroupCertificate(fcc, request.Content);
                            break;

                        case "cube/acl-4937-05":
                            // ContentType is echoed only when registration produced output bytes;
                            // otherwise both fields stay null.
                            response.Content = RegisterAccessControl(fcc, request.Content);
                            response.ContentType = response.Content != null ? c : null;
                            break;

                        case "cube/topup-4959":
                            // This branch sets the content but leaves ContentType null.
                            response.Content = CUBEVoucherFunction.Accept(fcc, request.Content);
                            break;

                        case "cube/certreq-4981":
                            // not supported
                            throw new NotImplementedException("R4981-09: repository certificate request not supported.");

                        case "cube/people-4981":
                        case "quasadex:publishing:p4953-03":
                            // Blocks on the asynchronous publisher call through Result, so its
                            // failures surface wrapped in an AggregateException.
                            response.Content = CUBEPublisherFunction.AcceptPublisherRequest(fcc, request.Content).Result;
                            break;

                        default:
                            throw new ArgumentException("E4537-18: manifest content-type  " + c.Quote()
                                + " was not supported.");
                    }
                }
                else
                {
                    throw new ArgumentException("E4537-17: manifest action " + request.Action.Quote()
                        + " was not supported.");
                }
            }
            catch (Exception x)
            {
                error = x.PreserveStackTrace();
                throw error;
            }
            finally
            {
                tc.SetComplete(response, error);
            }

            return response;
        }

        // - - -  QUERY

        public static QueryResponse Query(IFunctionCallContext fcc, QueryRequest request)
        {
            QueryResponse response = null;

            Exception error = null;
            var tc = new DriverCallContext(fcc, request);

            QueryParameters p = null;

            try
            {
                CheckFCC(fcc);
                CheckAccess(fcc, PermissionLevel.AttachmentRead);

                // The anchor key is validated before the query parameters, so a malformed key
                // fails first.
                var key = ValidateAnchorKey(request.AnchorKey);

                // A null parameter set is replaced with a default one, and the default row count
                // is filled in.
                p = ValidateQueryParameters(request.Parameters);

                response = fcc.DA.Query(key, p);
            }
            catch (Exception x)
            {
                error = x;
                throw x.PreserveStackTrace();
            }
            finally
            {
                tc.SetComplete(response, error);
            }

            return response;
        }

        // - - -  PUT

        /// <summary>
        /// Puts the content of a stream to this CUBE node.
        /// </summary>
        public static async Task<PutResponse> Put(IFunctionCallContext fcc, PutRequest request)
        {
            // Stays null until a temporary file is allocated, so the finally block deletes only a
            // file this call created.
            String filename = null;
            var dcc = new DriverCallContext(fcc, request, "PUT");

            Stream input = request.Content;
            PutResponse response = null;
            Exception error = null;

            // Missing parameters become an empty set, so the retention aggregation below always
            // receives a parameter object.
            var p = request.Parameters ?? new PutParameters();

            // Check the input now, to enable unconditional dispose operations, which is 
            // conventional pattern and good practice.

            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            try
            {
                CheckFCC(fcc);

                // GENERAL ACCESS

                CheckAccess(fcc, PermissionLevel.ContentWrite);

                response = new PutResponse();

                // we use a temporary file stream to calculate the stream key, which enables the 
                // check against the local cache; this logic both reduces disk IO and also creates 
                // a resource such that local cache install is atomic (it proceeds with only the 
                // rename of the original file).

                filename = fcc.LSR.GetTemporaryFile();

                // Known only after the copy, from the digest stream's byte count.
                long contentlength;

                using (var source = File.Open(filename, FileMode.Create))
                using (var sdigest = new SHA256DigestWriteStream(source))
                {
                    // Copying through the digest stream hashes and counts the bytes as they are
                    // written to the temporary file, so the input is copied only once.
                    await input.CopyToAsync(sdigest);
                    response.ContentKey = sdigest.GetDigest(); // <- CRITICAL: this is 'content-key'
                    contentlength = sdigest.GetComputedLength();
                }

                // Check the retention policies in the request before overwriting an existing 
                // file's existing retention policies. This has to be done before the cache insert.

                var r = fcc.DA.RetentionControl(response.ContentKey, RetentionAction.Inquiry, null, RetentionKind.Content);

                // ToArray fixes the list of retention actions at this point, combining the
                // existing entries with the request's policies for this ticket, before the install
                // changes anything.
                var applicable = RetentionAggregator.Aggregate(r.Entries, p.Retention, fcc.Ticket, RetentionAction.Retain).ToArray();

                // Now put the content to the distributed cache.

                var pir = await fcc.LSR.InstallFileAsync(response.ContentKey, filename);

                // Reports the insert with the byte length and the container URI returned by the
                // install.
                fcc.DA.ContentReport(response.ContentKey, ContentEventCode.LocalCacheInserted, contentlength, pir.ContainerURI);

                // retention

                // Do retention policy update after successful cache insert: but the retention update 
                // will provide trace data on failure.

                foreach (var rp in applicable)
                {
                    // Each aggregated policy is applied with its own action code and policy name,
                    // one adapter call per policy.
                    fcc.DA.RetentionControl(response.ContentKey, rp.ActionCode, rp.PolicyName, RetentionKind.Content);
                }

                response.ContentLength = contentlength;
            }
            catch (Exception x)
            {
                error = x;
                throw x.PreserveStackTrace();
            }
            finally
            {
                dcc.SetComplete(response, error);

                // The temporary file is removed on success and failure paths alike, if it still
                // exists after the install. SetComplete runs first, so the trace is written even
                // if the deletion throws.
                if (filename != null && File.Exists(filename))
                {
                    File.Delete(filename);
                }
            }

            return response;
        }
        #endregion

        #region V2

        // - - -  RETAIN

        public static RetentionResponse Retain(IFunctionCallContext fcc, RetentionRequest request)
        {
            Exception error = null;
            RetentionResponse response = null;

            // Requires content write access; all retention logic is delegated to the data adapter.
            var tc = new DriverCallContext(fcc, request);

            try
            {
                CheckFCC(fcc);
                CheckAccess(fcc, PermissionLevel.ContentWrite);

                response = fcc.DA.Retain(request);
            }
            catch (Exception x)
            {
                error = x;
                throw x.PreserveStackTrace();
            }
            finally
            {
                tc.SetComplete(response, error);
            }

            return response;
        }

        // - - -  STATUS

        /// <summary>
        /// Implements STATUS operation.
        /// </summary>
        public static StatusResponse Status(IFunctionCallContext fcc, StatusRequest request)
        {
            Boolean Is3CCompliant = true;

            Exception error = null;
            StatusResponse response = null;

            var tc = new DriverCallContext(fcc, request);
            try
            {
                CheckFCC(fcc);

                // The adapter builds the base response. The items added below are appended to its
                // list, and then every item is post-processed in one pass.
                response = fcc.DA.Status(request);
                // Calls without a ticket report the UPN "anonymous".
                response.UPN = fcc.Ticket?.UserName ?? "anonymous";

                // supplying additional status info

                response.Items.Add(GetServerStatusInformation(fcc));
                // Adds one endpoint entry per dispatcher server, each carrying only the server's
                // location.
                response.Items.AddRange(GetRepositoryEndpointInfos(fcc));

                // Items that match no case, such as endpoint entries, are left unchanged.
                foreach (var item in response.Items)
                {
                    switch (item)
                    {
                        case SessionStatus ss:

                            // add auth method to connection status

                            ss.AuthenticationMethod = fcc.Ticket?.AuthenticationMethod;

                            // general access status

                            if (fcc.DispatcherR.CheckAccess(fcc.Ticket, PermissionLevel.All))
                            {
                                // Only tickets that pass the All-level check are shown as owner;
                                // others keep whatever access value the adapter set.
                                ss.GeneralAccess = AccessPrivilege.Owner;
                            }

                            break;

                        case ServerStatus ss:

                            if (Is3CCompliant)
                            {
                                // Exposes the physical location of the local stream repository.
                                ss.ContainerPath = fcc.LSR.PhysicalLocation;
                            }

                            break;

                        case RepositoryStatus rs:

                            // services

                            var svcs = fcc.DispatcherR.Services;
                            // The service list is set only when it is non-empty, so an empty
                            // dispatcher list leaves the adapter's value in place.
                            if (svcs != null && svcs.Any())
                            {
                                rs.Services = svcs.ToList();
                            }

                            rs.Owner = fcc.DispatcherR.Security?.UserName;

                            // A local repository is addressed by port, e.g. port 8443 gives
                            // "cube:localhost:8443"; a named one such as repo1 gives "cube:repo1".
                            if (fcc.DispatcherR.RepositoryName == "localhost")
                            {
                                rs.Location = "cube:localhost:" + fcc.Dispatcher.Server.Port.ToString();
                            }
                            else
                            {
                                rs.Location = "cube:" + fcc.DispatcherR.RepositoryName;
                            }
                            break;

                        case RepositoryCertificateStatus cs:

                            var security = fcc.DispatcherR.Security;

                            if (security != null)
                            {
                                // The certificate collection is exported as PKCS#7 bytes; without
                                // security settings, the certificate stays unset.
                                cs.Certificate = security.GetX509CertificateCollection().Export(X509ContentType.Pkcs7);
                            }

                            break;
                    }
                }
            }
            catch (Exception x)
            {
                error = x;
                throw x.PreserveStackTrace();
            }
            finally
            {
                tc.SetComplete(response, error);
            }

            return response;
        }

        /// <summary>
        /// Forwards the request to the data adapter; the only additions are the completion trace
        /// and the performance event.
        /// </summary>
        public static SubscribeResponse Subscribe(IFunctionCallContext fcc, SubscribeRequest request)
        {
            Exception error = null;
            SubscribeResponse response = null;

            var tc = new DriverCallContext(fcc, request);

            try
            {
                response = fcc.DA.Subscribe(request);
            }
            catch (Exception x)
            {
                error = x;
                throw x.PreserveStackTrace();
            }
            finally
            {
                tc.SetComplete(response, error);
            }

            return response;
        }
        #endregion

        #region STATUS Helper Functions

        static IEnumerable<object> GetRepositoryEndpointInfos(IFunctionCallContext fcc)
        {
            // Deferred selection: the conversion runs when Status enumerates the sequence in
            // AddRange.
            return fcc.DispatcherR.Servers.Select(ConvertToRepositoryEndpointInfo);
        }

        static RepositoryEndpointInfo ConvertToRepositoryEndpointInfo(ICubeRepositoryServer server)
        {
            return new RepositoryEndpointInfo() { Location = server.Location };
        }

        static ServerStatus GetServerStatusInformation(IFunctionCallContext fcc)
        {
            ServerStatus result = new ServerStatus();
            result.ProductName = "CUBE Repository Host " + 4265;
            // The version comes from this assembly's metadata.
            result.SoftwareVersion = typeof(CUBEFunctionDriver).Assembly.GetName().Version.ToString();

            if (fcc.Dispatcher?.Server != null)
            {
                // Reported only when a dispatcher with a server exists; otherwise the default
                // value remains.
                result.AcceptsClientCertificates = fcc.Dispatcher.Server.RequireClientCertificate;
            }

            // The timestamp comes from UniqueTimeSource and is taken as the last step.
            result.Timestamp = UniqueTimeSource.GetUniqueTime();
            return result;
        }
        #endregion

        #region ATTACH Helper Functions

        /// <summary>
        /// Validates one attach item and returns its result without throwing; any failure is
        /// converted into a Failed result carrying an error code and message.
        /// </summary>
        static AttachResult AttachOne(IFunctionCallContext fcc, byte[] anchorkey, AttachParameters p)
        {
            AttachResult result;

            try
            {
                if (p.ContentKey == null)
                {
                    Check(p.Content != null, "E4267-09: inline content required.");

                    // Inline content is limited to 512 bytes: 512 bytes pass and 513 fail.
                    Check(p.Content.Length <= 512, "E4509-21: inline content limit exceeded.");

                    // The key is derived from the content, so inline items need no key. The
                    // parameter object is updated in place, and the adapter sees the computed key.
                    p.ContentKey = p.Content.ToSHA256();
                }
                else if (p.Content != null)
                {
                    // When both are given, the SHA-256 of the content must equal the supplied key
                    // exactly.
                    Check(ByteArrayComparer.CompareS(p.Content.ToSHA256(), p.ContentKey) == 0, "E4757-16: CUBE function ATTACH content key mismatch.");
                }

                SignatureStatus svr = null;

                var signature = p.Signature;
                if (signature != null)
                {
                    var sv = new HostSignatureValidator();
                    // Verification errors come back in the status and are rethrown here, so the
                    // item fails through the catch below.
                    svr = sv.VerifyAttachmentSignature(fcc, anchorkey, p, signature);
                    if (svr.Error != null)
                    {
                        throw svr.Error;
                    }
                }
                else if (fcc.Ticket.IsAuthenticated)
                {
                    // Authenticated callers must sign plain attach actions. Unsigned other
                    // actions, and unsigned attaches from unauthenticated tickets, proceed with a
                    // null signature status.
                    if (p.ActionCode == AttachAction.Attach)
                    {
                        throw new CubeSignatureException("E4688-06: CUBE attachment signature required.");
                    }
                }

                // The signature status, which may be null, goes to the adapter along with the
                // item.
                result = fcc.DA.Attach(anchorkey, p, svr);
            }
            catch (Exception x)
            {
                x = x.PruneToSignificant();

                // non-fatal 

                if (ShowWarnings)
                {
                    Log.CreateWarning()
                       .WithHeader("W4689-08: CUBE repository ATTACH" + (fcc.HC != null ? " [" + fcc.HC?.ToString() + "]" : "") + " error: " + x.Message)
                       .WithExceptionData(x)
                       .WithStackTrace()
                       .Submit();
                }

                result = new AttachResult();
                result.Disposition = AttachDisposition.Failed;
                // CUBE exceptions keep their own code; anything else is reported as Unspecified.
                result.ErrorCode = (x as CubeException)?.Code ?? ErrorStatusCode.Unspecified;
                result.ErrorMessage = x.Message;
            }

            return result;
        }

        static byte[] ValidateAnchorKey(byte[] key)
        {
            // Same length rule as for content keys, but failures raise ApplicationException
            // through Check; a null key fails because its length is null.
            Check(ByteLength.SHA256Digest == key?.Length, "E4609-44: CUBE anchor-key missing or malformed.");

            return key;
        }
        #endregion

        #region MANIFEST Helper Functions

        /// <summary>
        /// Requires the highest permission level, stores the parsed records through the adapter and
        /// returns the results encoded as JSON.
        /// </summary>
        static byte[] RegisterAccessControl(IFunctionCallContext fcc, byte[] content)
        {
            Exception error = null;
            AccessControlParser parser = null;
            AccessControlResult[] res = null;
            byte[] output = null;

            try
            {
                CheckAccess(fcc, PermissionLevel.All);

                parser = new AccessControlParser().WithSource(content);

                // Only after this store succeeds is cached access invalidated, once for each
                // distinct user name in the records; a failure here skips that step.
                res = fcc.DA.Manifest(parser.Records);

                // format result in JSON

                output = AccessControlFormatter.Encode(res);

                // now break the security cache for the users referenced in this registration

                fcc.DispatcherR.InvalidateAccess(parser.Records.Select(r => r.UserName).Distinct().ToArray());
            }
            catch (Exception x)
            {
                error = x;
                throw x.PreserveStackTrace();
            }
            finally
            {
                // Logged when verbose tracing is on or on any failure; the records and results may
                // be null if parsing or storage failed.
                if (ShowVerbose || error != null)
                {
                    Log.Create(error == null ? LogSeverity.information : LogSeverity.error)
                       .WithHeader("M4937-11: CUBE access-control request from " + fcc.Ticket.UserName.Quote() + (error == null ? " successful" : " failed") + ":")
                       .WithFormattedData(parser?.Records)
                       .WithFormattedData(res)
                       .Submit();
                }
            }

            return output;
        }
        #endregion

        #region QUERY Helper Functions

        static QueryParameters ValidateQueryParameters(QueryParameters parameters)
        {
            // A null set becomes a fresh parameter set, and a given set is modified in place. For
            // example, Fetch 0 becomes 10, while Fetch 25 is kept.
            parameters = parameters ?? new QueryParameters();

            // fill in the default number of rows

            if (parameters.Fetch == 0)
            {
                parameters.Fetch = QueryFetchDefault;
            }

            return parameters;
        }
        #endregion
    }
}
