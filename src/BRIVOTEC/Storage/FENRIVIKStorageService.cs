/*
 * Serves storage requests that arrive as relay messages: the command header is read from the
 * message body, PUT or GET is handed to the CUBE function driver, and a response message addressed
 * back to the sender is returned at once, before any result exists. The response body is filled in
 * later, for PUT by a continuation on the driver's task and for GET by a background task. In both
 * paths the serialized result record is written first and any GET content follows it, so the peer
 * must read the result before the content. IO and verbose tracing are controlled by two trace flag
 * types that are read on every use.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Storage.Data;
using BRIVOTEC.Storage.Serialization;
using BRIVOTEC.Storage.Abstract;
using BRIVOTEC.Network.Physical;
using Serialization.S4450;
using DRATAVEL.Serialization;
using BRIVOTEC.Network.Physical.Serialization;
using DRATAVEL.Data;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Consensus.Abstract;
using Common;
using Common.Stateful;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Network;

namespace BRIVOTEC.Storage
{
    internal class FENRIVIKStorageService
        : StatefulObject
        , IStorageService
    {

        /// <summary>
        /// Shared instance used by GET_Work; ProcessRequest and Continue_PUT create their own
        /// serializer instead.
        /// </summary>
        private static StorageCommandSerializer CommandSerializer = new StorageCommandSerializer();
 
        /// <summary>
        /// This node's address; it is the single locator in every successful PUT result and appears
        /// in ToString.
        /// </summary>
        public NetworkAddress Address
        { get; }

        public FENRIVIKStorageService(NetworkAddress address)
        {
            // A null address is rejected here so that ToString and the PUT locators can use
            // Address without checks.
            Address = address ?? throw new ArgumentNullException(nameof(address));
        }

        /// <summary>
        /// Read on each access, so switching the IO trace flag affects the next request without
        /// recreating the service.
        /// </summary>
        bool ShowIO
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(FENRIVIKStorageServiceIOTraceFlag));
            }
        }

        /// <summary>
        /// Gates only the acceptance trace written in Continue_PUT.
        /// </summary>
        bool Verbose
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(FENRIVIKStorageServiceVerboseTraceFlag));
            }
        }

        public override string ToString() => $"Storage({Address.ToPrintableString()})";

        /// <summary>
        /// Traces a request going to the CUBE driver: key, declared length and the driver
        /// parameters built from it.
        /// </summary>
        void TraceIO(string action, StorageCommand command, object parameters)
        {
            if (ShowIO)
            {
                Trace(true, LogSeverity.network, $"M4769-03: CUBE storage {action} ====> {command.ContentKey.To20String()} {command.ContentLength} bytes:", parameters.ToDebugString());
            }
        }

        /// <summary>
        /// Traces the result sent back to the relay peer, together with the error if there was one.
        /// </summary>
        void TraceIO(string action, StorageActionResult result, Exception error)
        {
            if (ShowIO)
            {
                // Failures are logged at error severity, and successes at network
                // severity.
                var severity = ((error == null) ? LogSeverity.network : LogSeverity.error);
                Trace(true, severity, $"M4769-03: CUBE storage {action} <==== {result.ContentKey?.To20String()}", result.ToDebugString(), error);
            }
        }

        #region IStorageService Members

        /// <summary>
        /// Only RelayMessage is accepted. The command header is read from the body stream, and for
        /// PUT that same stream is then passed on as the content, so the content is whatever
        /// follows the header.
        /// </summary>
        public Message ProcessRequest(IFunctionCallContext fcc, Message message)
        {
            if (message is RelayMessage transfer)
            {
                var input = transfer.Body;
                var command = new StorageCommandSerializer().DeserializeCommand(input);
                RelayMessage result;
                switch (command)
                {
                    case PutRelayParameters put:
                        result = PUT_Start(fcc, transfer, input, put);
                    break;

                    case GetRelayParameters get:
                        result = GET_Start(fcc, transfer, get, input);
                    break;

                    default:
                    throw new NotSupportedException($"E4078-03: storage command [{command}] was not supported.");
                }

                return result;
            }

            throw new NotSupportedException($"E4751-05: storage message [{message}] was not accepted.");
        }


        /// <summary>
        /// Only the content key goes to the driver; the command's length and retention are not used
        /// for GET.
        /// </summary>
        RelayMessage GET_Start(IFunctionCallContext fcc, RelayMessage request, GetRelayParameters get, RelayStream input)
        {
            var getrequest = new DRATAVEL.Data.GetRequest();
            getrequest.Parameters = new GetParameters();
            getrequest.Parameters.ContentKey = get.ContentKey;
            TraceIO("GET", get, getrequest);

            var response = PrepareResponse(request);
            // This is fire-and-forget: the caller gets the response before any bytes are written.
            // GET_Work is async void, so it catches and logs its own errors, since no caller
            // observes them.
            Task.Factory.StartNew(() => GET_Work(fcc, response, getrequest));
            return response;
        }

        /// <summary>
        /// Works in two phases. The first phase opens the content stream; on failure it records the
        /// message and Status 5 and leaves stream null. The second phase writes the result header
        /// in every case and then the content only when a stream was opened, so a failed GET still
        /// sends a header with no bytes after it. Errors while writing can only be logged, because
        /// the response has already been returned.
        /// </summary>
        async void GET_Work(IFunctionCallContext fcc, RelayMessage response, DRATAVEL.Data.GetRequest getrequest)
        {
            Stream? stream = null;
            Exception? error = null;
            var result = new GetRelayResult();
            result.ContentKey = getrequest.Parameters.ContentKey;
            try
            {
                stream = CUBEFunctionDriver.Get(fcc, getrequest);
                // The header's BytesReceived tells the reader how many content bytes follow it.
                result.BytesReceived = stream.Length;
            }
            catch (Exception ex)
            {
                error = ex.PruneToSignificant();
                Warning(true, $"W4753-15: CUBE storage GET error: " + error.Message, error);
                result.ErrorMessage = error.Message;
                // Status 5 marks a GET failure, and PUT failures use 1. A status of 0 is not
                // written at all, because the serializer drops zero fields.
                result.Status = 5;
            }

            try
            {
                // The header has to come before the content, since the reader decodes the result
                // first and then reads the content bytes.
                CommandSerializer.SerializeResult(response.Body, result);
                if (stream != null)
                {
                    await stream.CopyToAsync(response.Body);
                }

                TraceIO("GET", result, error);
                response.Body.Flush();
            }
            catch (Exception ex)
            {
                var writeError = ex.PruneToSignificant();
                Warning(true, $"W4753-15: CUBE storage GET error: " + writeError.Message, writeError);
            }
            finally
            {
                // Runs even when the copy fails, so the driver's stream is always released.
                stream?.Dispose();
            }
        }

        /// <summary>
        /// Copies key, length and retention into the driver parameters and uses the request body,
        /// now past the command header, as the content. The response is returned before the driver
        /// finishes; Continue_PUT writes the result into it later.
        /// </summary>
        RelayMessage PUT_Start(IFunctionCallContext fcc, RelayMessage request, RelayStream input, PutRelayParameters put)
        {
            var cparms = new PutParameters();
            cparms.ContentKey = put.ContentKey;
            cparms.ContentLength = put.ContentLength;
            cparms.Retention = put.Retention;
            TraceIO("PUT", put, cparms);

            var response = PrepareResponse(request);

            var r = new DRATAVEL.Data.PutRequest();
            r.Content = input;
            r.Parameters = cparms;
            // ContinueWith without options runs whether the task succeeds, faults or is cancelled,
            // so Continue_PUT is reached in each case.
            CUBEFunctionDriver.Put(fcc, r).ContinueWith(t => Continue_PUT(t, response, put));
            return response;
        }

        /// <summary>
        /// On success the result reports the driver's key and length and one locator pointing at
        /// this node's Address. Any failure, whether a faulted task or an exception while reading
        /// the result, becomes Status 1 with a summary message. Either way the result is traced,
        /// serialized into the response body and flushed.
        /// </summary>
        void Continue_PUT(Task<DRATAVEL.Data.PutResponse> task, RelayMessage response, PutRelayParameters put)
        {
            Exception? error = null;
            var argument = new PutRelayResult();
            try
            {
                // task.Exception is an AggregateException; it is passed through PruneToSignificant
                // and then wrapped so that the catch below handles it.
                if (task.Exception is Exception exception)
                {
                    exception = exception.PruneToSignificant();
                    throw new ApplicationException("E4751-06: CUBE function PUT failed.", exception);
                }
                // For a cancelled task Exception is null and reading Result throws, which the
                // catch below also turns into Status 1.
                var result = task.Result;
                argument.ContentKey = result.ContentKey;
                argument.BytesReceived = result.ContentLength;
                // For example, Address A gives Locators = [StorageContentLocator { Location = A
                // }], a list with one element.
                argument.Locators = new NetworkAddress[] { Address }
                    .Select(e => new StorageContentLocator() { Location = e }).Cast<IContentLocator>()
                    .ToList();
                Trace(Verbose, $"M5248-05: CUBE storage PUT {argument.ContentKey.To20String()} accepted {argument.BytesReceived} content-bytes.", put.ToDebugString(), argument.ToDebugString());

            }
            catch (Exception ex)
            {
                error = ex.PruneToSignificant();
                argument.ErrorMessage = error.ToSummaryString();
                argument.Status = 1;
            }
            TraceIO("PUT", argument, error);

            new StorageCommandSerializer().SerializeResult(response.Body, argument);
            // A PUT result has no content after it, so flushing completes the reply.
            response.Body.Flush();
        }

        /// <summary>
        /// Swaps sender and recipient so that the reply goes back to the requester, and stores the
        /// request's timestamp as RequestTimestamp.
        /// </summary>
        RelayMessage PrepareResponse(RelayMessage request)
        {
            return new RelayMessage(null)
            {
                Recipient = request.Sender,
                Sender = request.Recipient,
                RequestTimestamp = request.Timestamp
            };
        }


        #endregion
    }
}
