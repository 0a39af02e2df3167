/*
 * Keeps a local spool of messages in a message data set and serialises all work through an event
 * queue. Public calls such as Fetch, Read, GetMessage, Clear and Save only queue an event and
 * return its task, and the registered handlers do the work one event at a time. Channel entries,
 * keyed by user name and queue identifier, read publications and hand search results back through
 * IMessageSpoolerToEntry. Each result then moves through SearchResultEvent, header conversion,
 * CaptureEvent and NotifyEvent: new headers become message rows, the data set is marked modified,
 * and the notification dispatcher and dashboard are told about newly inserted messages.
 */
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Serialization;
using DORLERIA.Security;
using DORLERIA.Interfaces;
using DORLERIA.Collections.Data;
using DORLERIA.Collections;
using DORLERIA.Manifest;
using DORLERIA.Diagnostics;
using DORLERIA.Notifications;
using DORLERIA.Dashboard;

using System.Data;

namespace DORLERIA.Messages
{
    using Common;
	using Common.Stateful;
	
    using global::Security.Context;
    using DORLERIA.Messages.Tables;
    using System.Collections.Generic;

    /// <summary>
    /// Implements both the public spooler API and the callback interface used by channel entries,
    /// and both go through the same event queue.
    /// </summary>
    internal class MessageSpooler : DataSetMapper<MessageDataSet>, IMessageSpooler, IMessageSpoolerToEntry
    {
        /// <summary>
        /// Requests a channel read. WasFetched stays on the event, so when FetchWork runs on it
        /// again it skips the enqueue and finishes.
        /// </summary>
        private class FetchEvent : WaitableEventTaskBase<ChannelParameters, ChannelStatus>
        {
            public bool WasFetched;

            public FetchEvent(ChannelParameters parameters) : base(parameters)	{ }
        }

        /// <summary>
        /// Requests a page of spooled messages after every known channel has been read.
        /// </summary>
        private class ReadEvent : WaitableEventTaskBase<MessageReadingParameters, MessageResultCollection>
        {
            /// <summary>
            /// Holds the channels still to be read. It is built on the first ReadWork pass and kept
            /// on the event, so a later pass resumes with the channels that remain instead of
            /// starting over.
            /// </summary>
            public Queue<MessageChannelEntry> ChannelsToFetch { get; set; }

            public ReadEvent(MessageReadingParameters parameters): base(parameters) { }
        }

        private class GetMessageEvent : WaitableEventTaskBase<string, MessageResult>
        {
            public GetMessageEvent(string parameters): base(parameters) { }
        }
        
        /// <summary>
        /// Carries one channel's search result. Its task completes with the converted messages, or
        /// with no result when no header was new.
        /// </summary>
        private class SearchResultEvent : WaitableEventTaskBase<MessageResult[]>
        {
            public MessageChannelEntry Entry { get; }
            public PublicationSearchResult SearchResult { get; }

            public SearchResultEvent(MessageChannelEntry entry, PublicationSearchResult result)
            {
                Entry = entry;
                SearchResult = result;
            }
        }

        /// <summary>
        /// Carries converted messages to be written into the data set, on the queue thread.
        /// </summary>
        private class CaptureEvent : EventBase
        {
            public MessageResult[] Messages;

            public CaptureEvent(MessageResult[] messages)
            {
                this.Messages = messages;
            }
        }

        /// <summary>
        /// Wraps a CaptureEvent holding only the messages that were newly inserted into the message
        /// table, so no notification is raised for messages already spooled.
        /// </summary>
        private class NotifyEvent : EventBase
        {
            public CaptureEvent Trigger;

            public NotifyEvent(CaptureEvent e)
            {
                Trigger = e;
            }
        }
        /// <summary>
        /// Persists a channel's binding and, unless WasReadInitiated is already set, starts that
        /// channel's first read.
        /// </summary>
        private class ChannelRegisterEvent : WaitableEventTaskBase<int>
        {
            public MessageChannelEntry Entry { get; }
            public bool WasReadInitiated { get; set; }

            public ChannelRegisterEvent(MessageChannelEntry entry)
            {
                Entry = entry;
            }
        }

        private class ClearEvent : WaitableEventTaskBase<int>
        {
            public ClearEvent()
            {
            }
        }

        /// <summary>
        /// Queued once the disposal of every channel entry has finished.
        /// </summary>
        private class DisposeCompletedEvent : EventBase
        {
            public DisposeCompletedEvent() { }
        }

        /// <summary>
        /// Channel entries keyed by GetChannelKey. Every access outside the constructor takes a
        /// lock on this dictionary, because OnEnterDisposing also reads it.
        /// </summary>
        private readonly Dictionary<string, MessageChannelEntry> _channels;
        /// <summary>
        /// Both lazies build their object on first use, not in the constructor.
        /// </summary>
        private readonly Lazy<ICertificateResolver> _resolver;
        private readonly Lazy<IFileAccessor> _accessor;

        public sealed override IFileAccessor Accessor
        {
            get { return _accessor.Value; }
        }

        protected ICollectionManager Collections { get; }
        /// <summary>
        /// The accessor below locks the spool file in the local domain only.
        /// </summary>
        protected LockDomain Domain => LockDomain.Local;
        /// <summary>
        /// Spool file path used by the synchronized file accessor.
        /// </summary>
        public string FileName => "/@/messages/mds.xml";
        public MessageTable Messages => DS.Messages;
        protected ICertificateResolver Resolver => _resolver.Value;
        ICertificateResolver IMessageSpoolerToEntry.Resolver => Resolver;
        /// <summary>
        /// Current user identity, which also decides whether a message counts as sent or received
        /// in ConvertHeader.
        /// </summary>
        protected ISecurityContext Security => Collections.DefaultSecurity;

        public MessageSpooler(ICollectionManager collections)
        {
            Collections = collections ?? throw new ArgumentNullException(nameof(collections));

            _channels = new Dictionary<string, MessageChannelEntry>();
            _resolver = new Lazy<ICertificateResolver>(ValidateCertificateResolver);
            _accessor = new Lazy<IFileAccessor>(ValidateAccessor);

            // The three user requests go through ProcessUserRequest with a work method that
            // returns false while a channel read is still pending and true once the event's result
            // is set.
            AddHandler<ReadEvent>(e => ProcessUserRequest(e, ReadWork));
            AddHandler<GetMessageEvent>(e => ProcessUserRequest(e, GetMessageWork));
            AddHandler<FetchEvent>(e => ProcessUserRequest(e, FetchWork));
            // Internal events that channel entries or other handlers raise go straight to their
            // handlers.
            AddHandler<SearchResultEvent>(ProcessSearchResult);
            AddHandler<ChannelRegisterEvent>(ProcessChannelRegister);
            AddHandler<CaptureEvent>(ProcessCapture);
            AddHandler<NotifyEvent>(ProcessNotify);
            AddHandler<ClearEvent>(ProcessClear);
        }

        /// <summary>
        /// The verbose, events and state traces can each be enabled separately through their own
        /// trace flag types.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(MessageSpoolerVerboseTraceFlag));

        protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(MessageSpoolerEventsTraceFlag));
        protected override bool ShowState => base.ShowState || ClassTrace.IsTraceEnabled(typeof(MessageSpoolerStateTraceFlag));

        /// <summary>
        /// Turns a failed precondition into an ApplicationException carrying the given coded
        /// message.
        /// </summary>
        protected void Check(bool condition, string message)
        {
            if (!condition) throw new ApplicationException(message);
        }

        private IFileAccessor ValidateAccessor()
        {
            return new SynchronizedFileAccessor(Collections, FileName, Domain);
        }

        private ICertificateResolver ValidateCertificateResolver()
        {
            return new DORLERIACertificateResolver(Collections);
        }

        protected override MessageDataSet CreateDataSet()
        {
            return new MessageDataSet();
        }

        /// <summary>
        /// Changes the passed parameters in place: a null repository list becomes a list holding
        /// only the collection manager's default repository.
        /// </summary>
        private ChannelParameters ValidateChannelParameters(ChannelParameters result)
        {
            if (result.Repositories == null)
            {
                result.Repositories = new List<IRepositoryLocator>();
                result.Repositories.Add(Collections.DefaultRepository);
            }
            Check(result.Repositories != null, "E4530-10: repository required.");
            Check(result.Security != null, "E4530-11: security required.");
            return result;
        }

        /// <summary>
        /// Marks the spooler disposed and queues disposal. The returned task is the DisposeEvent's
        /// task, and channel entries are disposed when the Disposing state is entered.
        /// </summary>
        Task IMessageSpooler.DisposeAsync()
        {
            WasDisposed = true;
            return QueueEvent(new DisposeEvent()).Task;
        }

        /// <summary>
        /// Without parameters, this fetches the channel built from the current security context and
        /// the default repository, the same channel OnDataSetLoaded always installs.
        /// </summary>
        public Task<ChannelStatus> Fetch(ChannelParameters p = null)
        {
            p = p ?? ChannelManager.GetChannelParameters(Security, Collections.DefaultRepository);
            return QueueEvent(new FetchEvent(p)).Task;
        }
        /// <summary>
        /// Default reading parameters mean no filters, offset zero and a window of 10, as applied
        /// in ReadWork.
        /// </summary>
        public Task<MessageResultCollection> Read(MessageReadingParameters p = null)
        {
            p = p ?? new();
            return QueueEvent(new ReadEvent(p)).Task;
        }

        public Task<MessageResult> GetMessage(string pid)
        {
            return QueueEvent(new GetMessageEvent(pid)).Task;
        }
        public Task Clear()
        {
            return QueueEvent(new ClearEvent()).Task;
        }
        public Task Save()
        {
            return QueueEvent(new SaveEvent()).Task;
        }

        /// <summary>
        /// Writes the data set as XML straight away on the caller's thread, outside the event
        /// queue, unlike Save.
        /// </summary>
        public void SaveTo(Stream destination)
        {
            DS.WriteXml(destination);
        }

        /// <summary>
        /// After loading, every stored channel binding is rebuilt into channel parameters and given
        /// a queue entry, and then the default publication channel is added. Because GetQueueEntry
        /// looks entries up by key, a stored binding with the same key as the default channel does
        /// not produce a duplicate.
        /// </summary>
        protected override void OnDataSetLoaded()
        {
            base.OnDataSetLoaded();

            var channelCount = DS.Channels.Rows.Count;

            if (0 < channelCount)
            {
                Trace(Verbose, "M4947-05: message spooler is installing " + channelCount + " channel(s) ...");

                // The bindings are turned into an array before any entry is created, so queuing
                // registration events cannot touch DS.Channels while its rows are being
                // enumerated.
                var channelsToInstall = (from DataRow r in DS.Channels.Rows
                        let b = DS.Channels.GetBinding(r)
                        select ChannelManager.GetChannelParameters(b, Collections.Certificates))
                    .ToArray();

                foreach (var p in channelsToInstall)
                {
                    GetQueueEntry(p);
                }
            }
            else
            {
                Trace(Verbose, "M4947-05: message spooler found no channels to install.");
            }

            var publicationChannelParameters = ChannelManager.GetChannelParameters(Security, Collections.DefaultRepository);
            GetQueueEntry(publicationChannelParameters);
        }
        /// <summary>
        /// Starts loading only from the Initial state. A call in any other state does nothing.
        /// </summary>
        private void Initialize()
        {
            if (State is StatefulObject.Initial)
            {
                SetState(new Loading());
            }
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Disposing)
            {
                OnEnterDisposing();
            }
        }
        /// <summary>
        /// Runs as async void: it waits until every channel entry has disposed and then queues
        /// DisposeCompletedEvent. The values are copied to a list first, so the dictionary is not
        /// enumerated while disposal runs.
        /// </summary>
        protected virtual async void OnEnterDisposing()
        {
            await Task.WhenAll(_channels.Values.ToList().Select(e => e.DisposeAsync()));
            QueueEvent(new DisposeCompletedEvent());
        }

        /// <summary>
        /// Completes the event exactly once. When new headers start population, the continuation
        /// owns completion and `executed` stops the direct call below. Otherwise the event
        /// completes here with no result, or with any exception that was caught.
        /// </summary>
        private void ProcessSearchResult(SearchResultEvent e)
        {
            bool executed = false;
            Exception exception = null;
            try
            {
                // Only headers whose content key has no row in the message table are converted.
                // For example, a result with five manifests, three of them already spooled,
                // populates two.
                var newHeaders = (from h in e.SearchResult.Manifests
                                  where !IsMessagePresent(h)
                                  select h)
                    .ToList();
                if (0 < newHeaders.Count)
                {
                    PopulateMessages(newHeaders, e.Entry)
                        .ContinueWith(t =>
                        {
                            // A result is copied only on success. On failure, t.Exception is the
                            // aggregate that the event completes with.
                            if (t.Status == TaskStatus.RanToCompletion) e.Result = t.Result;
                            e.Complete(t.Exception);
                        });
                    executed = true;
                }
                // The channel binding is recorded even when no header was new, and the data set is
                // marked modified only when the binding was actually added.
                if (DS.Channels.AddChannel(e.Entry.GetBinding()))
                {
                    QueueEvent(new DataSetModifiedEvent());
                }
            }
            catch (Exception x)
            {
                exception = x;
            }
            if (!executed)
            {
                e.Complete(exception);
            }
        }
        /// <summary>
        /// Ignored outside states that hold a loaded data set, because DS.Channels would not be
        /// available then.
        /// </summary>
        private void ProcessChannelRegister(ChannelRegisterEvent e)
        {
            if (State is IStateWithDataSet)
            {
                if (DS.Channels.AddChannel(e.Entry.GetBinding()))
                {
                    QueueEvent(new DataSetModifiedEvent());
                }
                // The flag keeps a channel from being read a second time for the same
                // registration, and SetModified queues registrations with it already set.
                if (!e.WasReadInitiated)
                {
                    e.WasReadInitiated = true;
                    e.Entry.EnqueueRead(e);
                }
            }
            else ReportUnhandledEvent(e);
        }
        /// <summary>
        /// An empty array changes nothing and queues no event.
        /// </summary>
        private void ProcessCapture(CaptureEvent e)
        {
            if (0 < e.Messages.Length)
            {
                Trace(true, "M4606-38: capture " + e.Messages.Length + " message(s) in state [" + State + "] ...");
                var inserted = new List<MessageResult>();
                foreach (MessageResult m in e.Messages)
                {
                    // The publication row is written for every message; one notification is queued
                    // for the messages newly added to the message table.
                    DS.Publications.InsertMessage(m);
                    if (Messages.InsertMessage(m))
                    {
                        inserted.Add(m);
                    }
                }
                if (0 < inserted.Count)
                {
                    QueueEvent(new NotifyEvent(new CaptureEvent(inserted.ToArray())));
                }
                Trace(true, "M4531-04: now " + Messages.Rows.Count + " message(s) in spooler.", ObjectDebugFormatter.ToDebugString(e.Messages));
                // The data set is marked modified whenever messages arrived, even when all of them
                // were already in the message table, because their publication rows were written
                // as well.
                QueueEvent(new DataSetModifiedEvent());
            }
        }
        private void ProcessNotify(NotifyEvent e)
        {
            NotifyDispatcher(e.Trigger.Messages);

            // The dashboard report is sent only when the collection manager offers an
            // IDashboardManager service, while dispatcher notification always runs.
            if (this.Collections.TryGetService(out IDashboardManager dashboard))
            {
                NotifyDashboard(dashboard, e.Trigger.Messages);
            }
        }

        private void ProcessClear(ClearEvent e)
        {
            Exception exception = null;
            try
            {
                // Disposes and forgets the channel entries and forgets the message rows, but leaves
                // DS.Channels and DS.Publications as they are.
                var cleared = _channels.Values.ToList();
                _channels.Clear();
                // Disposal is started but not awaited, so the Clear task can complete before the
                // old entries have finished disposing. The entries are out of the dictionary
                // first, so later requests create fresh ones.
                _ = Task.WhenAll(cleared.Select(c => c.DisposeAsync()));
                this.Messages.Clear();
                Trace(true, "M4534-18: message spooler cleared.");
            }
            catch (Exception x)
            {
                exception = x;
            }
            e.Complete(exception);
        }

        private bool IsMessagePresent(PublicationManifestHeader h)
        {
            return Messages.Rows.Find(h.ContentKey) != null;
        }

        /// <summary>
        /// Converts the headers, queues their capture, and returns the converted messages to the
        /// search result continuation. A conversion failure is logged as a warning and rethrown, so
        /// the SearchResultEvent fails instead of capturing part of the batch.
        /// </summary>
        private async Task<MessageResult[]> PopulateMessages(IEnumerable<PublicationManifestHeader> headers, MessageChannelEntry entry)
        {
            try
            {
                var results = (await ConvertHeaders(entry, headers)).ToArray();
                QueueEvent(new CaptureEvent(results));
                return results;
            }
            catch (Exception x)
            {
                Warning(true, "W4545-03: message processing error: " + x.Message, x);
                throw x.PreserveStackTrace();
            }
        }

        private async Task<MessageResult[]> ConvertHeaders(MessageChannelEntry entry, IEnumerable<PublicationManifestHeader> headers)
        {
            // All headers are converted at once, and the results keep the order of the headers.
            return await Task.WhenAll(headers.Select(h => ConvertHeader(entry, h)));
        }

        /// <summary>
        /// Builds one message from a manifest header. Signature data comes from the first signature
        /// only, and the descriptive fields come from the manifest cache entry for the content key.
        /// </summary>
        private async Task<MessageResult> ConvertHeader(MessageChannelEntry entry, PublicationManifestHeader header)
        {
            var result = new MessageResult();
            result.Origin = MessageOrigin.Publication;
            result.ContentKey = header.ContentKey;
            result.PublicationKey = header.PublicationKey;
            result.PublicationTime = header.PublicationTime;
            result.LastModified = DateTime.UtcNow;
            result.Record = header.Record;
            var signature = header.Signatures.FirstOrDefault();
            if (signature != null)
            {
                Trace(true, "R4531-01: signer " + signature.UserName.Quote() + " status " + signature.Disposition + ".");
                result.SignerUserName = signature.UserName;
                result.SignatureDisposition = signature.Disposition;
            }
            else
            {
                Log.Restraint("R4531-02: TODO: message signature not present.");
                result.SignatureDisposition = SignatureDisposition.NotPresent;
            }
            // A message counts as sent when its signer's user name equals the current user's, and
            // as received otherwise.
            if (result.SignerUserName == Security?.UserName)
            {
                result.Disposition = MessageDisposition.Sent;
            }
            else
            {
                result.Disposition = MessageDisposition.Received;
            }

            var envelope = (await this.Collections.ManifestCache.GetSearchEntry(result.ContentKey));
            var manifest = envelope?.Manifest;
            if (manifest != null)
            {
                result.DisplayName = manifest.DisplayName;
                result.Description = manifest.Description;
                result.CollectionURI = manifest.CollectionURI;
                result.MessageIntent = manifest.GetPropertyText("MessageIntent");
                result.CollectionTemplate = manifest.GetPropertyText("CollectionTemplate");
                result.PublicationIdentifier = manifest.PublicationIdentifier;
                result.ConversationRoot = DORLERIAMessageConverter.GetReference(manifest, "ConversationRoot");
                result.InResponseTo = DORLERIAMessageConverter.GetReference(manifest, "InResponseTo");
                result.ForwardedFrom = DORLERIAMessageConverter.GetReference(manifest, "ForwardedFrom");

                result.Recipient = GetRecipients(manifest, result.Disposition);
            }
            else
            {
                // Without a cached manifest, the message keeps only the header and signature
                // fields and has no display name, references or recipients.
                Warning(true, "W4531-16: message " + result.ContentKey.ToBase32() + " manifest unavailable.");
            }
            return result;
        }
        /// <summary>
        /// Joins the user names of participants with the Recipient role using ";". It returns null
        /// when the manifest has no participant list.
        /// </summary>
        private string? GetRecipients(IPublicationManifest manifest, MessageDisposition disposition)
        {
            var list = manifest.Participants?.Where(p => p.Role == SharingRole.Recipient).Select(p => p.UserName).ToList();
            if (list == null) return null;
            return list.ToSeparatorList(";");
        }

        /// <summary>
        /// On its first run this selects or creates the queue entry and lets it take the read. The
        /// event is finished at once when EnqueueRead returns false, and when it returns true the
        /// method is run again later and then finishes.
        /// </summary>
        private bool FetchWork(FetchEvent e)
        {
            bool waiting = false;
            if (!e.WasFetched)
            {
                e.WasFetched = true;
                var entry = GetQueueEntry(e.Parameters);

                // A binding stored in DS.Channels under the entry's anchor key takes precedence,
                // and the entry returned by WithBinding is the one asked to read.
                var binding = DS.Channels.GetBinding(entry.AnchorKey);
                if (binding != null) entry = entry.WithBinding(binding);

                waiting = entry.EnqueueRead(e);
            }
            return !waiting;
        }

        private bool ReadWork(ReadEvent e)
        {
            string sorting; 
            List<string> list = null;
            
            if (e.ChannelsToFetch == null)
            {
                e.ChannelsToFetch = new Queue<MessageChannelEntry>(GetChannelsToFetch(e));
            }
            // Each channel that accepts the read suspends the request, and the next pass continues
            // with the rest of the queue. Only when every channel has been handled does the query
            // below run.
            while (0 < e.ChannelsToFetch.Count)
            {
                var entry = e.ChannelsToFetch.Dequeue();
                if (entry.EnqueueRead(e)) return false;
            }

            var readWindow = e.Parameters.Fetch;
            var startAt = e.Parameters.Offset;
            // A window of zero or less falls back to 10. For example, Offset 20 with Fetch 0
            // returns rows 21 to 30 of the sorted result.
            var fetch = 0 < readWindow ? readWindow : 10;

            // Only the default order, newest publication time first, is accepted, and any sorting
            // key throws.
            if (e.Parameters.SortingKey == null)
            {
                sorting = nameof(PublicationManifestHeaderRecord.PublicationTime) + " DESC";
            }
            else
            {
                throw new ArgumentException("E4543-09: message reading sorting-key " + e.Parameters.SortingKey + " was not supported.");
            }

            
                // Each filter adds one clause, and the clauses are combined with AND. With no
                // filters, the filter expression is null and DataTable.Select returns every row in
                // the given order.
                foreach (var filter in e.Parameters.Filters ?? (Enumerable.Empty<MessageReadingFilter>()))
                {
                    switch (filter.Property)
                    {
                        case "SearchArgument":
                            list = list ?? new List<string>();
                            list.Add(nameof(MessageManifestHeaderRecord.DisplayName)
                                + " like " + filter.Value.Quote());
                            break;

                        // Matches the conversation's root message as well as every message whose
                        // ConversationRoot points to it.
                        case nameof(PublicationManifestHeaderRecord.ConversationRoot):
                            list = list ?? new();
                            list.Add("(" + nameof(PublicationManifestHeaderRecord.ConversationRoot) + " = " + filter.Value.Quote()
                                // heuristic: message is part of a conversation when ConversationRoot is populated; message is standalone of the IDs are the same
                                + " OR "
                                + nameof(PublicationManifestHeaderRecord.PublicationIdentifier) + " = " + filter.Value.Quote()
                                + ")");
                            break;
                        // For "a;b" this gives "(Recipient = 'a' OR SignerUserName = 'a' OR
                        // Recipient = 'b' OR SignerUserName = 'b')", with each name quoted by
                        // Quote.
                        case "ParticipantNames":
                            list = list ?? new();
                            list.Add("(" + filter.Value.Split(';').Select(s => nameof(MessageManifestHeaderRecord.Recipient) + " = " + s.Quote()
                                + " OR " + nameof(MessageManifestHeaderRecord.SignerUserName) + " = " + s.Quote())
                            .ToSeparatorList(" OR ") + ")");
                            break;
                        default: throw new ArgumentException("E4607-01: message reading filter property " + filter.Property.Quote()
                            + " was not suported.");
                    }
                }
            
            e.Result = new MessageResultCollection();
            // TotalCount is the number of every row in the message table, before filters, offset
            // and window are applied.
            e.Result.TotalCount = Messages.Rows.Count;
            e.Result.Messages = Messages
                .Select(
                    list?.ToSeparatorList(" AND "),
                    sorting)
                .Cast<DataRow>()
                .Skip(startAt)
                .Take(fetch)
            .Select(Messages.RecordToMessage)
            .ToList();
            return true;
        }

        /// <summary>
        /// Takes a snapshot under the lock, so channels registered later are not part of this read.
        /// </summary>
        private IEnumerable<MessageChannelEntry> GetChannelsToFetch(ReadEvent e)
        {
            lock (_channels)
            {
                return _channels.Values.ToList();
            }
        }

        /// <summary>
        /// The identifier is first resolved to a content key through the publications table. An
        /// unknown identifier leaves Result unset, and the event still completes.
        /// </summary>
        private bool GetMessageWork(GetMessageEvent e)
        {
            var contentKey = DS.Publications.GetContentKey(e.Parameters);
            if (contentKey != null)
            {
                e.Result = DS.Messages.GetMessage(contentKey);
            }
            return true;
        }

        /// <summary>
        /// Joins the non-null user name and queue identifier with "|". For example, user "u1" and
        /// queue "q1" give "u1|q1", and a null queue identifier gives just "u1".
        /// </summary>
        private string GetChannelKey(ChannelParameters p)
        {
            var parts = new[] { p.Security
                .UserName, p.QueueIdentifier };
            return parts.OfType<string?>().ToSeparatorList("|");
        }

        /// <summary>
        /// Returns the single entry for the parameters' key and creates it when it is missing. Only
        /// a newly created entry queues a ChannelRegisterEvent, which persists its binding and
        /// starts its first read.
        /// </summary>
        private MessageChannelEntry GetQueueEntry(ChannelParameters p)
        {
            var existing = false;
            p = ValidateChannelParameters(p);

            var key = GetChannelKey(p);
            MessageChannelEntry? entry;
            lock (_channels)
            {
                if (!_channels.TryGetValue(key, out entry))
                {
                    Trace(Verbose, "M4620-06: queue entry " + key.Quote() + " creating ...");

                    entry = new MessageChannelEntry(this, p);
                    _channels.Add(key, entry);
                    existing = true;
                }
            }
            if (existing)
            {
                QueueEvent(new ChannelRegisterEvent(entry));
            }
            return entry;
        }

        /// <summary>
        /// Lets a channel entry hand over search results. The returned task completes once the new
        /// messages have been converted.
        /// </summary>
        Task<MessageResult[]> IMessageSpoolerToEntry.ApplySearchResult(MessageChannelEntry entry, PublicationSearchResult result)
        {
            return QueueEvent(new SearchResultEvent(entry, result)).Task;
        }

        void IMessageSpoolerToEntry.QueueEvent(WaitableEvent e)
        {
            QueueEvent(e);
        }

        /// <summary>
        /// Persists the entry's binding again without starting another read.
        /// </summary>
        void IMessageSpoolerToEntry.SetModified(MessageChannelEntry entry)
        {
            QueueEvent(new ChannelRegisterEvent(entry) { WasReadInitiated = true });
        }

        /// <summary>
        /// Sends one receive usage report per message, addressed by "/~/" followed by the base-32
        /// content key. As async void, it is not awaited by the caller.
        /// </summary>
        private async void NotifyDashboard(IDashboardManager dashboard, MessageResult[] messages)
        {
            await Task.WhenAll(
                messages
                    .Select(ConvertToDashboardReport)
                    .Select(dashboard.ReportItemUsage));
        }
        private ItemUsageReport ConvertToDashboardReport(MessageResult source)
        {
            return new ItemUsageReport
            {
                URI = "/~/" + source.ContentKey.ToBase32(),
                Event = ItemUsageEvent.Receive
            };
        }

        /// <summary>
        /// Raises one message-received notification per message, carrying its content key, and
        /// nothing awaits it.
        /// </summary>
        private async void NotifyDispatcher(MessageResult[] messages)
        {
            await Task.WhenAll(messages
                .Select(m => NotificationDispatcher.Raise("chat:notification:message-received", m.ContentKey)));
        }
    }
}
