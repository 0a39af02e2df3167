/*
 * Stores content under the consensus key as a mastered PUT, driven by state changes that
 * EnterState turns into actions. After the base query, OnQueryComplete looks for an existing
 * content-locator attachment. If one is found, the operation goes to RetentionUpdate; otherwise a
 * quota inquiry asks for room for ContentLength bytes. Each valid quota promise becomes a
 * PutDestination keyed by provider address. Once enough destinations exist, SendContent streams
 * the content to each one, tracking every request by timestamp in _cispend so that responses,
 * handled on pool threads, can be matched. When every tracked transfer has completed without
 * error, LocatorPush attaches a signed collection of the returned locators to the first master.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Exceptions;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Storage.Abstract;
using BRIVOTEC.Storage.Data;
using BRIVOTEC.Storage.Exceptions;
using BRIVOTEC.Storage.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using static Common.ExceptionExtensions;
using static DRATAVEL.Converters.AttachmentAccessConverter;
using DRATAVEL;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Security;
using IO = System.IO;


namespace BRIVOTEC.Consensus.Client.Operations
{
    /// <summary>
    /// The usual path runs QuotaInquiry, SendContent, LocatorPush, then Succeeded; RetentionUpdate
    /// is taken instead when a locator already exists, and any step can end in Failed.
    /// </summary>
    public class PutOperation : MasteredOperation
    {
        /// <summary>
        /// One storage provider that promised quota; it stays a candidate until PutRequestInitiate
        /// gives it a request, and it is completed by its response.
        /// </summary>
        protected class PutDestination
        {
            public NetworkAddress Address { get; }

            public QuotaPromise Promise { get; }

            public Message Request;

            public EventHandler DataHandler;

            public Message Response;

            public PutRelayResult Result;

            /// <summary>
            /// Null when there is no result yet or the result carries no locators; otherwise only
            /// the first locator is used.
            /// </summary>
            public IContentLocator Locator => Result?.Locators?.FirstOrDefault();

            public bool IsTransferCompleted { get; private set; }

            /// <summary>
            /// Also true before the transfer has finished, since Error starts null; read it
            /// together with IsTransferCompleted.
            /// </summary>
            public bool Successful => Error == null;

            public Exception Error { get; private set; }

            /// <summary>
            /// Once a request is assigned, the destination is no longer a candidate, so a later
            /// pass of PutRequestInitiate skips it.
            /// </summary>
            public bool IsCandidate => Request == null;

            public PutDestination(NetworkAddress address, QuotaPromise promise)
            {
                Address = address;
                Promise = promise ?? throw new ArgumentNullException(nameof(promise));
            }

            /// <summary>
            /// A null error marks a successful completion; PutCompleteCheck reads both the flag and
            /// the error.
            /// </summary>
            public void SetComplete(Exception error)
            {
                Error = error;
                IsTransferCompleted = true;
            }
        }

        /// <summary>
        /// Filled by CheckExisting with locators found in existing attachments.
        /// </summary>
        private readonly List<IContentLocator> _locators;
        /// <summary>
        /// Keyed by provider service address, so a second promise from the same address is ignored.
        /// </summary>
        private readonly Dictionary<NetworkAddress, PutDestination> _destinations;
        /// <summary>
        /// Maps each request's timestamp to its destination; responses are matched through
        /// RequestTimestamp. Dictionary.Add throws if a timestamp repeats.
        /// </summary>
        private readonly Dictionary<DateTime, PutDestination> _cispend;
        /// <summary>
        /// These marker states carry no data; EnterState and OnTransact dispatch on their type.
        /// </summary>
        private class QuotaInquiry : StateBase { }
        private class SendContent : StateBase { }
        private class RetentionUpdate : StateBase { }
        private class LocatorPush : StateBase { }

        protected IEnumerable<PutDestination> Candidates
        {
            get => _destinations.Values.Where(e => e.IsCandidate);
        }

        public IO::Stream ContentSource { get; set; }

        public long ContentLength
        {
            // Zero when no source is set; Stream.Length throws for a non-seekable stream.
            get => ContentSource?.Length ?? 0;
        }

        public int ContentRedundancy
        {
            // Fixed at one, so a single accepted destination is enough to proceed.
            get => 1;
        }

        private IEnumerable<PutDestination> Destinations
        {
            get => _destinations.Values;
        }

        public override string OperationName
        {
            get => "PUT";
        }

        public PutParameters Parameters { get; set; }

        public PutOperation(ConsensusKey key, IO::Stream content = null)
            : base(key)
        {
            _cispend = new();
            _destinations = new();
            _locators = new();

            ContentSource = content;
        }

        protected override void EnterState(StateBase sold, StateBase snew)
        {
            base.EnterState(sold, snew);

            // The QuotaInquiry check is separate, while the else-if chain below selects at most
            // one of the remaining actions.
            if (snew is QuotaInquiry)
            {
                SendQuotaInquiry();
            }
            if (snew is SendContent)
            {
                PutRequestInitiate();
            }
            else if (snew is RetentionUpdate)
            {
                RetentionUpdateBegin();
            }
            else if (snew is LocatorPush)
            {
                LocatorPushBegin();
            }
            else if (snew is Failed failed)
            {
                Warning(  true,  "W4077-12: operation failed: " + failed.Error.Message,  failed.Error);
            }
        }

        protected override void OnTransact(BRIVOTEC.Network.Message input)
        {
            // Each response type is accepted only in the state that waits for it; anything else,
            // including a late reply, goes to the base handling.
            if (State is QuotaInquiry && input is QuotaControlMessage quotacontrol && quotacontrol.IsResponse)
            {
                QuotaResponseReceive(quotacontrol);
            }
            else if (State is SendContent && input is RelayMessage relay && relay.IsResponse)
            {
                PutResponseReceive(relay);
            }
            else if (State is LocatorPush && input is AttachMessage attach && attach.IsResponse)
            {
                LocatorPushComplete(attach);
            }
            else
            {
                base.OnTransact(input);
            }
        }

        protected override QueryMessage CreateQuery()
        {
            var p = new QueryParameters();
            // Asks for up to ten locator attachments, newest first, which CheckExisting scans for
            // an existing copy.
            p.ContentType = LocatorContentType;
            p.Direction = QueryDirection.Backward;
            p.Fetch = 10;

            var q = base.CreateQuery();
            q.Parameters = p;
            return q;
        }

        protected override void OnQueryComplete(Mastered mastered, QueryMessage queryresponse)
        {
            // True once at least one locator attachment could be extracted.
            if (!CheckExisting(queryresponse))
            {
                Trace(ShowVerbose, "M4753-09: CUBE operation PUT content NOT found ... ");
                SetState(new QuotaInquiry());
            }
            else
            {
                Trace(ShowVerbose, "M4753-10: CUBE operation PUT updating retentions ... ");
                SetState(new RetentionUpdate());
            }
        }

        private void RegisterPromise(QuotaPromise promise)
        {
            // Promises without a provider service address are dropped without creating a
            // destination.
            if (IsValidQuotaPromise(promise))
            {
                NetworkAddress address = promise.Provider.ServiceAddress;

                lock (_destinations)
                {
                    // The first promise for an address wins; later promises for the same address
                    // leave the existing destination unchanged.
                    if (!_destinations.TryGetValue(address, out PutDestination dest))
                    {
                         dest = new PutDestination(address, promise);
                        _destinations.Add(address, dest);
                    }
                }
            }
        }

        private void SendQuotaInquiry()
        {
            var quotaXsend = new QuotaControlMessage();
            quotaXsend.Action = QuotaInquiryAction.QuotaAcquire;
            quotaXsend.BytesAffected = ContentLength;

            Send(quotaXsend);
        }

        private void QuotaResponseReceive(QuotaControlMessage quotaresponse)
        {
            // A response with no promise list is treated as an empty one.
            IEnumerable<QuotaPromise> promises = CheckPromises(quotaresponse.Promises);

            // If too few destinations exist, the state stays QuotaInquiry, so a later quota
            // response can still add promises and continue.
            if (QuotaPromiseAccept(promises))
            {
                SetState(new SendContent());
            }
        }

        private bool QuotaPromiseAccept(IEnumerable<QuotaPromise> promises)
        {
            foreach (QuotaPromise promise in promises.Where(IsValidQuotaPromise))
            {
                // Each valid promise is registered with the context's quota manager as well as
                // turned into a destination.
                Context.QuotaManager.Register(promise);
                RegisterPromise(promise);
            }

            // Counts every destination collected so far, including those from earlier responses.
            // For example, with redundancy one, a single valid promise gives 1 <= 1 and the
            // operation proceeds.
            return ContentRedundancy <= _destinations.Count;
        }

        private bool IsValidQuotaPromise(QuotaPromise promise)
        {
            return promise?.Provider?.ServiceAddress != null;
        }

        private void PutRequestInitiate()
        {
            int count = 0;
            int required = ContentRedundancy;
            // Only destinations that have not yet been sent a request are used.
            var destinations = Destinations.Where(e => e.IsCandidate).ToArray();

            if (!destinations.Any())
            {
                SetFailed(new ApplicationException("E5247-05: missing PUT destination."));
                return;
            }

            Trace(ShowVerbose, $"M5247-03: CUBE operation PUT using {destinations.Length} for {Key.To20String()}:", ObjectDebugFormatter.ToDebugString(destinations));
            // Several destinations each get their own copy of the content, so the copies do not
            // share one stream position.
            byte[] content = null;
            // A single destination reads ContentSource directly. With two or more, the source is
            // read once from its current position into an array.
            if (destinations.Length > 1)
            {
                using var buffer = new IO::MemoryStream();
                ContentSource.CopyTo(buffer);
                content = buffer.ToArray();
            }

            foreach (PutDestination destination in destinations)
            {
                var put = new RelayMessage();
                put.Type = new MessageType(MessageKind.StorageMessage);
                // This timestamp is also the _cispend key, and the provider's response must echo
                // it as RequestTimestamp.
                put.Timestamp = BRIVOTEC.Security.TimestampFactory.GetNextTimestamp();
                put.Recipient = destination.Address;

                var spec = new PutRelayParameters();
                spec.Retention = Parameters?.Retention;
                spec.ContentLength = ContentLength;
                spec.ContentKey = Key.Bytes;

                destination.Request = put;
                // The request is registered before the content is copied and the message is sent,
                // so a fast response still finds its destination.
                _cispend.Add(put.Timestamp, destination);

                var serializer = new StorageCommandSerializer();
                // The storage command is written into the body first; the content copy then writes
                // after it.
                serializer.SerializeCommand(put.Body, spec);

                Trace(ShowVerbose, $"M4079-12: CUBE operation PUT {Key.To20String()} send {ContentSource.Length.ToString()} bytes to {destination.Address.ToPrintableString()}:", ObjectDebugFormatter.ToDebugString(spec));
                // Each copy gets its own read-only stream over the shared array, or the source
                // itself when there is only one destination.
                var copy = new CopyStreamAsync(content == null ? ContentSource : new IO::MemoryStream(content, false), put.Body);
                copy.WhenCompleted(error =>
                {
                    // The callback logs the outcome and then flushes the body whether the copy
                    // succeeded or failed.
                    if (error==null)
                        Trace(false, "===== M4079-04: CIS-PUT completed.");
                    else
                        Warning(   true,  "===== W4079-03: CIS-PUT failed [" + error.GetType().Name + "]: " + error.Message,  error);
                    put.Body.Flush();
                });
                copy.Start();

                Send(put);
                ++count;
            }

            if (count < required)
            {
                SetState(new Failed("E4077-10: insufficient storage promises."));
            }
        }

        private void PutResponseReceive(RelayMessage response)
        {
            //avoid blocking of receiving thread
            var detached = Task.Factory.StartNew(() => PutResponseReceiveBody(response));
        }

        private void PutResponseReceiveBody(RelayMessage response)
        {
            CallContext call = CallEnter(false, nameof(PutResponseReceiveBody));
            PutDestination dest = null;
            StorageActionResult result;
            Exception exception = null;

            try
            {
                // An unmatched response is only logged; no destination is completed, but the
                // completion check still runs.
                if (_cispend.TryGetValue(response.RequestTimestamp, out dest))
                {
                    var serializer = new StorageCommandSerializer();
                    result = serializer.DeserializeResult(response.Body);
                    Trace(false, "M4751-08: CUBE operation PUT storage result:", ObjectDebugFormatter.ToDebugString(result));
                    // The cast result is stored on the destination before the checks, so a failed
                    // status still leaves its Result in place.
                    if ((dest.Result = result as PutRelayResult) == null)
                    {
                        throw new UnexpectedResultException($"E4081-05: unexpected result [{result}] in PUT response.");
                    }
                    if (dest.Result.Status != ResultStatus.Successful)
                    {
                        throw new UnsuccessfulResultException($"E4081-06: PUT operation transfer to {dest.Address?.ToString()} failed:", dest.Result.ErrorMessage == null ? null : new ApplicationException(dest.Result.ErrorMessage));
                    }
                }
                else
                {
                    Warning(   true,  "W4080-01: CIS-PUT response [" + response + "] was not matched with a request.");
                }
            }
            catch (Exception e)
            {
                // The pruned exception becomes the destination's error, which PutCompleteCheck
                // aggregates.
                exception = e.PruneToSignificant();
                Warning(   true,  "W4078-07: PUT response processing error: " + e.Message,  e);
            }
            finally
            {
                // The destination is marked complete on success and on error alike, so one failing
                // provider cannot stall the completion check.
                dest?.SetComplete(exception);

                PutCompleteCheck();

                CallExit(call);
            }
        }

        private void PutCompleteCheck()
        {
            bool allComplete = false;
            
            lock (_cispend)
            if (State is SendContent && _cispend.All(e => e.Value.IsTransferCompleted))
            {
                allComplete |= true;
                // OfType drops the null errors of successful destinations.
                var exceptions = _cispend.Select(e => e.Value.Error).OfType<Exception>().ToList();
                if (exceptions.Any())
                {
                    SetState(new Failed(new AggregateException(exceptions)));
                }
                else
                {
                    SetState(new LocatorPush());
                }
            }
        }

        private void RetentionUpdateBegin()
        {
            Common.Log.Restraint("R4753-10: TODO: @RetentionUpdateBegin: send request");
            SetState(new Succeeded());
        }

        private ContentLocatorCollection CreateLocatorCollection()
        {
            var locatorcollection = new ContentLocatorCollection();
            // Destinations without a result or without locators contribute nothing to the
            // collection.
            locatorcollection.Elements = _destinations.Values.Select(e => e.Locator).OfType<IContentLocator>().ToList();

            return locatorcollection;
        }

        private void LocatorPushBegin()
        {
            try
            {
                byte[] content;
                var locatorcollection = CreateLocatorCollection();
                var serializer = new ContentLocatorSerializer();
                content = serializer.Serialize(locatorcollection);
                var spec = new AttachParameters();
                spec.ActionCode = AttachAction.Attach;
                spec.ContentType = LocatorContentType;
                // The serialized locator collection is the attachment content, and its SHA-256
                // serves as the content key.
                spec.ContentKey = content.ToSHA256();
                spec.Content = content;
                spec.Index = "$";
                // The access list grants read access to the "anonymous" entry.
                spec.AccessControl = AttachmentAccessConverter.WithEntry(new AttachmentAccessControl(), "anonymous", AccessPrivilege.Read);
                var signer = Security?.AttachmentSigner;
                // Without a signer, the attachment is still sent, just unsigned, after a warning.
                if (signer!=null)
                {
                    var reference = new global::Security.Context.SignerReference();
                    reference.KeyIdentifier = Security.KeyIdentifier;
                    reference.UserName = Security.UserName;
                    // The signer receives the operation key and the spec as filled so far, so
                    // every spec field must be set before this line.
                    spec.Signature = new AttachmentSignatureFormatter(signer).ComputeSignature(reference, new AttachmentToBeSigned(Key.Bytes, spec), UniqueTimeSource.GetUniqueTime());
                }
                else
                {
                    Warning(true, "R5247-12: attachment signer unavailable.");
                }

                var attach = new AttachMessage();
                // First throws when the master list is empty; the catch turns that into Failed,
                // which EnterState then logs.
                attach.Recipient = MasterList.Members.First();
                attach.Radicals = new List<AttachParameters>() { spec };
                attach.Sender = Context.Address;
                attach.Key = Key;
                Send(attach);
            }
            catch (Exception e)
            {
                SetState(new Failed(e));
            }
        }

        private void LocatorPushComplete(AttachMessage attach)
        {
            try
            {
                var result = attach.Results.TheOneAndOnly();
                // Either a Failed disposition or any error code other than Success counts as a
                // failed attach.
                if (result.Disposition == AttachDisposition.Failed || result.ErrorCode != ErrorStatusCode.Success)
                {
                    throw new BRIVOTEC.Exceptions.ContingentException("E4753-04: CUBE operation PUT locator ATTACH failed (" + result.ErrorCode + ").")
                        .ParseSummaryErrorMessage(result.ErrorMessage);
                }

                Trace(ShowVerbose, "M5248-07: CUBE operation PUT " + Key.To20String() + " locator attached:", ObjectDebugFormatter.ToDebugString(result));
                SetState(new Succeeded());
            }
            catch (Exception e)
            {
                Warning(   true,  "W5248-03: CUBE operation PUT failed to ATTACH content-locators.",  e);
                SetFailed(e);
            }
        }

        private bool CheckExisting(QueryMessage response)
        {
            bool exists = false;

            // A null response or a missing attachment list falls back to NoAttachments, giving
            // false.
            foreach (var attach in response?.Attachments ?? NoAttachments)
            {
                if (attach.ContentType == LocatorContentType)
                {
                    if (ExtractContentLocator(attach) is IContentLocator located)
                    {
                        _locators.Add(located);
                        exists = true;
                    }
                    else
                    {
                        Warning(true, "W4753-06: CUBE operation PUT locator attachment was not extracted.");
                    }
                }
                else
                {
                    Warning(true, $"W4077-06: CUBE operation PUT locator attachment type {Common.StringExtensions.Quote(attach.ContentType, Common.QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
                }

                // The scan stops at the first extracted locator; attachments of other types only
                // produce a warning and the scan continues.
                if (exists)
                {
                    break;
                }
            }

            return exists;
        }

        private IEnumerable<QuotaPromise> CheckPromises(IEnumerable<QuotaPromise> promises)
        {
            // A null list becomes an empty array, so the callers can enumerate it without a null
            // check.
            promises = promises?? new QuotaPromise[0];
            
            return promises;
        }
    }
}
