/*
 * Resolves a user name to a security context and a manifest entry through an event-driven state
 * machine. Search queues a SearchEvent, and the first one moves the object from Initial into
 * Inventory and parks the caller in _searchwaiters. Entering each searching state starts one
 * lookup: inventory, local certificates, contact manager, a pass-through Domain step, then
 * repositories. Each lookup answers by queueing a ReportContextEvent, and ProcessReportContext
 * keeps the first credential and manifest entry reported and picks the next state. The chain ends
 * in Resolved or NotFound, and entering either one completes the parked searches with a result
 * built from the kept values and the journaled messages.
 */
using DORLERIA.Changes;
using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security.Data;
using DORLERIA.Streams;
using Common;
using Common.Collections;
using Common.Stateful;
using Security.Context;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DORLERIA.Security.Resolver
{
    /// <summary>
    /// _security, _mentry and _messages are written only inside event handlers; the async lookups
    /// report back by queueing events instead of writing those fields themselves.
    /// </summary>
    class LookupContext : StatefulObject
    {
        /// <summary>
        /// Taken from ObjectNumberFactory and used only by ToString to tell instances apart in
        /// traces.
        /// </summary>
        readonly int _id;
        /// <summary>
        /// Holds SearchEvents that arrive while the lookup is still running; CompleteWaiters
        /// completes them when a completed state is entered.
        /// </summary>
        readonly WaitableEventQueue<SearchEvent> _searchwaiters;
        /// <summary>
        /// Warnings and errors journaled during the lookups; GetResult turns the entries above
        /// information severity into exceptions when the user is unresolved.
        /// </summary>
        readonly List<Common.ILogMessageTemplate> _messages;
        ICollectionManager Collections { get; }
        public CertificateLookupParameters Parameters { get; }
        public OrderedSet<IRepositoryLocator> SearchRepositories { get; }
        public string UserName { get; }
        /// <summary>
        /// Set by the first report that carries a credential; because of the ??= in
        /// ProcessReportContext, later reports cannot replace it.
        /// </summary>
        ISecurityContext? _security;
        /// <summary>
        /// Kept the same way as _security, so it may come from a later stage than the credential
        /// did.
        /// </summary>
        IManifestEntry? _mentry;

        public LookupContext(ICollectionManager collections, string username, CertificateLookupParameters? clp)
        {
            UserName = username;
            Collections = collections;
            // A null argument is replaced by defaults, so Parameters is never null when
            // LookupRepository reads Parameters.Security.
            Parameters = clp ?? new CertificateLookupParameters();
            SearchRepositories = new OrderedSet<IRepositoryLocator>();
            _id = ObjectNumberFactory.GetNextID();
            _searchwaiters = new WaitableEventQueue<SearchEvent>();
            _messages = new List<ILogMessageTemplate>();
            // The affected repository, when one is given, seeds SearchRepositories.
            var repository = Parameters.Affected;
            if (repository != null)
                SearchRepositories.Add(repository);
            // Registers the handlers that queued events of each type are dispatched to.
            AddHandler<SearchEvent>(ProcessSearch);
            AddHandler<ReportContextEvent>(ProcessReportContext);
            AddHandler<JournalEvent>(ProcessJournal);
            Trace(Verbose, "M5043-10: ctor " + username.Quote() + ".");
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIACertificateResolverTraceFlag));

        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIACertificateResolverEventsTraceFlag));

        /// <summary>
        /// True whenever Verbose is on, even if the warnings flag itself is off.
        /// </summary>
        protected bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIACertificateResolverWarningsTraceFlag));

        public override string ToString()
        {
            return GetType().Name + "(" + _id + ")";
        }

        /// <summary>
        /// A failed condition becomes an ApplicationException; LookupInventory reports it as an
        /// error, and TryAcceptUserManifest turns it into a warning and a null result.
        /// </summary>
        protected void Check(bool condition, string? message = null)
        {
            if (!condition)
                throw new ApplicationException(message ?? "E4510-17: certificate resolver check.");
        }

        /// <summary>
        /// The entry is queued instead of being appended here, so _messages is only changed by
        /// ProcessJournal.
        /// </summary>
        protected void Journal(LogSeverity severity, string message, params object?[] data)
        {
            var log = Log.Create(severity).WithHeader(message).WithData(data);
            QueueEvent(new JournalEvent(log));
        }

        /// <summary>
        /// Each searching state starts one lookup. Domain does no lookup and just reports nothing,
        /// which moves the chain on to Repositories because it is only reached while no credential
        /// is known.
        /// </summary>
        protected override void OnEnterState(StateBase? snew)
        {
            base.OnEnterState(snew);
            if (State is Inventory)
            {
                LookupInventory();
                return;
            }

            if (State is Certificates)
            {
                LookupCertificates();
                return;
            }

            if (State is ContactManager)
            {
                LookupContactManager();
                return;
            }

            if (State is Domain)
            {
                QueueEvent(new ReportContextEvent());
                return;
            }

            if (State is Repositories)
            {
                LookupSearchRepositories();
                return;
            }

            // Only the completed states release the waiting searches.
            if (State is CompletedState completed)
                CompleteWaiters(completed);
        }

        void CompleteWaiters(CompletedState completed)
        {
            // The lambda calls GetResult, so each time it runs it builds a new result object and
            // writes the final trace.
            _searchwaiters.Complete(null, e => e.Result = GetResult(completed));
        }

        void ProcessSearch(SearchEvent e)
        {
            var enqueued = false;
            Exception? error = null;
            try
            {
                // Initial starts the chain and parks the caller, a search that arrives during a
                // SearchingState only parks, and a completed context answers at once from the kept
                // values. Any other state becomes an InvalidOperationException, which is caught
                // below.
                switch (State)
                {
                    case Initial:
                        SetState(new Inventory());
                        enqueued = _searchwaiters.Enqueue(e);
                        break;
                    case SearchingState:
                        enqueued = _searchwaiters.Enqueue(e);
                        break;
                    case CompletedState completed:
                        e.Result = GetResult(completed);
                        break;
                    default:
                        throw new InvalidOperationException("E5001-21: can not search in state [" + State + "].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // An event that was not parked is completed here, either with the caught error or with
            // null after its Result was set in a completed state.
            if (!enqueued)
                e.Complete(error);
        }

        void ProcessReportContext(ReportContextEvent e)
        {
            // Reports are acted on only while searching; one that arrives after completion goes to
            // ReportUnhandledEvent.
            if (State is SearchingState)
            {
                _security ??= e.Credential;
                _mentry ??= e.ManifestEntry;
                // Both parts known, from the same report or from different reports, ends the
                // search as Resolved.
                if (_mentry != null && _security != null)
                {
                    Trace(Verbose, "M5001-27: user " + UserName.Quote() + " resolved in state [" + State + "].");
                    SetState(new Resolved());
                    return;
                }
                // With no credential yet, the lookup moves through Inventory, Certificates,
                // ContactManager, Domain and Repositories. A miss after Repositories means
                // NotFound. For example, an inventory miss, an empty local store and no contact
                // manager lead through Domain to Repositories.
                if (_security == null)
                {
                    if (State is Inventory)
                    {
                        SetState(new Certificates());
                        return;
                    }
                    if (State is Certificates)
                    {
                        SetState(new ContactManager());
                        return;
                    }
                    if (State is ContactManager)
                    {
                        SetState(new Domain());
                        return;
                    }
                    if (State is Domain)
                    {
                        SetState(new Repositories());
                        return;
                    }
                    SetState(new NotFound());
                    return;
                }
                // A credential without a manifest, reported after Certificates, sends the search
                // to the repositories, which can use the credential's original-repository
                // attribute. From any other state this ends as NotFound.
                if (_mentry == null)
                {
                    if (State is Certificates)
                    {
                        SetState(new Repositories());
                        return;
                    }
                    SetState(new NotFound());
                    return;
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        void ProcessJournal(JournalEvent e)
        {
            _messages.Add(e.Message);
        }

        /// <summary>
        /// The task finishes when the SearchEvent is completed; a call made after completion is
        /// answered at once.
        /// </summary>
        public Task<CertificateLookupResult> Search()
        {
            return QueueEvent(new SearchEvent()).Task;
        }

        /// <summary>
        /// Being async void, this method must not let an exception escape, so every outcome is
        /// queued as a report that keeps the state machine moving.
        /// </summary>
        async void LookupInventory()
        {
            ISecurityContext? security = null;
            try
            {
                var manifest = await Collections.ManifestCache.GetContactEntry(UserName);
                security = await LoadCertificate(manifest);
                // A mismatch throws into the general catch below and is journaled as an error.
                Check(security.UserName == UserName, "E4510-21: certificate username mismatch.");
                QueueEvent(new ReportContextEvent(security, manifest));
            }
            catch (FileNotFoundException)
            {
                Journal(LogSeverity.warning, "W5001-26: user " + UserName.Quote() + " was not found in inventory.");
                QueueEvent(new ReportContextEvent());
            }
            catch (Exception error)
            {
                Journal(LogSeverity.error, "E4510-16: certificate inventory lookup error [" + error.GetType().Name + "]: " + error.Message, error);
                // This report carries no credential, so ProcessReportContext treats it as a miss
                // and moves on.
                QueueEvent(new ReportContextEvent(error));
            }
        }

        async void LookupCertificates()
        {
            ISecurityContext? security = null;
            try
            {
                security = await Collections.Certificates.LookupContextAsync(UserName);
                if (security == null)
                    Journal(LogSeverity.warning, "M5001-25: not found in local certificates.");
                // A null credential is still reported so that the state advances; an exception
                // below is reported without being journaled.
                QueueEvent(new ReportContextEvent(security, null));
            }
            catch (Exception error)
            {
                QueueEvent(new ReportContextEvent(error));
            }
        }

        void LookupContactManager()
        {
            IContactReference? contact = null;
            // The contact manager is optional; without one, the empty report moves the search on
            // to Domain.
            var manager = Collections.TryGetService<IContactManager>();
            if (manager != null)
            {
                Trace(Verbose, "R4997-14: user " + UserName.Quote() + " resolving at contacts-manager ...");
                contact = manager.Lookup(UserName);
            }
            QueueEvent(new ReportContextEvent(contact));
        }

        /// <summary>
        /// Tries the repositories in order and stops at the first one that yields both a credential
        /// and a manifest entry. A repository that throws is warned about and skipped.
        /// </summary>
        async void LookupSearchRepositories()
        {
            ReportContextEvent? completed = null;
            IRepositoryLocator[] repositories;
            try
            {
                repositories = await GetSearchRepositories();
            }
            catch (Exception error)
            {
                Warning(true, "W5006-03: search repositories unavailable:", error);
                repositories = new IRepositoryLocator[0];
            }
            foreach (var repository in repositories)
            {
                try
                {
                    completed = await LookupRepository(repository);
                    if (completed != null)
                        break;
                }
                catch (Exception error)
                {
                    Warning(true, "W5006-02: repository " + repository.Location.Quote() + " search request unsuccessful:", error);
                }
            }
            // The journaled miss names the searched locations, so it appears among the exceptions
            // of the unresolved result.
            if (completed == null)
            {
                Journal(LogSeverity.warning, "W4512-18: manifest not found"
                    + (repositories.Length > 0 ? " in repositories " + repositories.Select(r => r.Location).ToSeparatorList() : ", no repositories available")
                    + ".");
            }
            // An empty report is still queued so that the Repositories state ends as NotFound.
            completed ??= new ReportContextEvent();
            QueueEvent(completed);
        }

        /// <summary>
        /// The order is the credential's original-repository first, then the preference service's
        /// list, or the default repository when there is no such service. Example: a credential
        /// found in the local store with original repository R and preferences [A, B] gives R, A,
        /// B.
        /// </summary>
        async Task<IRepositoryLocator[]> GetSearchRepositories()
        {
            var result = new OrderedSet<IRepositoryLocator>();
            NameValidation.IsQualifiedName(UserName);
            var parent = _security?.GetAttribute("original-repository") as IRepositoryLocator;
            if (parent != null)
            {
                result.Add(parent);
            }
            var storemanager = Collections.TryGetService<IRepositoryPreferences>();
            if (storemanager != null)
            {
                result.AddRange(await storemanager.GetSearchRepositories());
            }
            else
            {
                var locator = Collections?.DefaultRepository;
                if (locator != null)
                {
                    result.Add(locator);
                }
            }
            return result.ToArray();
        }

        async Task<ReportContextEvent?> LookupRepository(IRepositoryLocator repository)
        {
            ISecurityContext? found = null;
            ReportContextEvent? result = null;
            IManifestEntry? mentry = null;
            // An explicit security parameter wins over the collection default.
            var security = Parameters.Security ?? Collections?.DefaultSecurity;
            // A single anchor is computed from the user name by ToSHA256, and the search is run
            // against it.
            var anchors = new byte[][] { UserName.ToSHA256() };
            Trace(Verbose, "M4516-20: user " + UserName.Quote() + " search " + anchors.Select(a => a.To20String()).ToSeparatorList());
            var search = await new SearchTask(repository, security).WithAnchors(anchors).Start();
            Trace(Verbose, "M4510-24: found " + search.Manifests.Length + " manifest(s) at " + repository.Location.Quote() + " ...");
            // Only user manifests are tried. The loop stops at the first accepted one, so mentry
            // is then the entry that produced found.
            foreach (var ph in search.Manifests)
            {
                mentry = await Collections.ManifestCache.GetSearchEntry(ph.ContentKey);
                var manifest = mentry.Manifest;
                if (manifest != null && manifest.Template == ManifestKind.UserManifest)
                {
                    found = await TryAcceptUserManifest(UserName, ph, mentry, repository);
                    if (found != null)
                    {
                        Trace(Verbose, "M4512-18: user " + UserName.Quote() + " certificate [" + found + "] accepted.");
                        break;
                    }
                }
            }
            // Both parts are required; a null result tells the caller to try the next repository.
            if (found != null && mentry != null)
            {
                result = new ReportContextEvent(found, mentry);
            }
            return result;
        }

        CertificateLookupResult GetResult(CompletedState completed)
        {
            // The result always carries the kept credential and entry, even for NotFound, for
            // example a credential with no manifest.
            List<Exception> exceptions;
            var resolved = completed is Resolved;
            var result = new CertificateLookupResult()
            {
                Security = _security,
                ManifestEntry = _mentry
            };
            // When unresolved, a CertificateUnresolvedException comes first, followed by one
            // ApplicationException for each journaled message above information severity.
            if (!resolved)
            {
                exceptions = _messages.SelectMany(GetMessageExceptions).ToList();
                var smessage = "E5001-24: user " + UserName.Quote() + " certificate unresolved.";
                var sexception = new CertificateUnresolvedException(smessage);
                exceptions.Insert(0, sexception);
                result.Error = new AggregateException(exceptions);
            }
            // Traced when Verbose is on, or when the user is unresolved and warnings are shown.
            Trace((Verbose || (!resolved && ShowWarnings)), resolved ? LogSeverity.information : LogSeverity.error, "M5104-10: user " + UserName.Quote() + " lookup " + completed + ".", result.Error);
            return result;
        }

        IEnumerable<Exception> GetMessageExceptions(ILogMessageTemplate template)
        {
            // Only messages whose severity compares greater than information produce an exception.
            if (LogSeverity.information < template.Severity)
                yield return new ApplicationException(template.Header);
        }

        async Task<ISecurityContext> LoadCertificate(IManifestEntry entry, IRepositoryLocator? repository = null)
        {
            // The repository is passed only by TryAcceptUserManifest; LookupInventory leaves it
            // null.
            return await DORLERIACertificateLoader.LoadCertificate(Collections, entry, repository);
        }

        /// <summary>
        /// Errors, including a user name mismatch, are only warned here; the method then returns
        /// null, and the caller treats null as not accepted.
        /// </summary>
        async Task<ISecurityContext> TryAcceptUserManifest(string username, PublicationManifestHeader ph, IManifestEntry mentry, IRepositoryLocator repository)
        {
            ISecurityContext? context = null;
            try
            {
                // When a contact manager is present, the manifest entry is handed to it; otherwise
                // the certificate is loaded directly from the entry and the repository.
                var manager = Collections.TryGetService<IContactManager>();
                if (manager != null)
                {
                    context = await manager.Add(mentry, false);
                }
                else
                {
                    context = await LoadCertificate(mentry, repository);
                }
                // Both checks throw into the catch below instead of ending the repository search.
                Check(context != null, "E4514-15: certificate " + username.Quote() + " loading unsuccessful.");
                Check(context.UserName == username, "E4512-22: username mismatch.");
            }
            catch (Exception error)
            {
                Warning(true, "W4512-17: certificate " + username.Quote() + " from manifest-entry failed.", error);
                context = null;
            }
            return context!;
        }

        /// <summary>
        /// ProcessSearch and ProcessReportContext test for this base type, so a new lookup state
        /// must derive from it to be accepted while searching.
        /// </summary>
        abstract class SearchingState : StateBase
        {
            protected SearchingState()
            {
            }
        }

        /// <summary>
        /// Entering any state derived from this completes the waiting searches.
        /// </summary>
        abstract class CompletedState : StateBase
        {
            protected CompletedState()
            {
            }
        }

        class Inventory : SearchingState
        {
            public Inventory()
            {
            }
        }

        class Certificates : SearchingState
        {
            public Certificates()
            {
            }
        }

        class ContactManager : SearchingState
        {
            public ContactManager()
            {
            }
        }

        class Domain : SearchingState
        {
            public Domain()
            {
            }
        }

        class Repositories : SearchingState
        {
            public Repositories()
            {
            }
        }

        /// <summary>
        /// Entered only once both a credential and a manifest entry are known.
        /// </summary>
        class Resolved : CompletedState
        {
            public Resolved()
            {
            }
        }

        /// <summary>
        /// GetResult attaches an error when this state is reached.
        /// </summary>
        class NotFound : CompletedState
        {
            public NotFound()
            {
            }
        }

        /// <summary>
        /// Its Result is set either by CompleteWaiters or directly in ProcessSearch when the lookup
        /// has already completed.
        /// </summary>
        class SearchEvent : WaitableEventTaskBase<CertificateLookupResult>
        {
            public SearchEvent()
            {
            }
        }

        /// <summary>
        /// Any value a constructor does not set stays null; the parameterless form means nothing
        /// was found.
        /// </summary>
        class ReportContextEvent : EventBase
        {
            public ISecurityContext? Credential { get; }
            public IManifestEntry? ManifestEntry { get; }
            public Exception? Error { get; }
            public ReportContextEvent() { }
            public ReportContextEvent(Exception error) { Error = error; }
            public ReportContextEvent(ISecurityContext? security, IManifestEntry? mentry) { Credential = security; ManifestEntry = mentry; }
            /// <summary>
            /// A null contact gives an empty report, the same as the parameterless constructor.
            /// </summary>
            public ReportContextEvent(IContactReference? contact) { if (contact != null) { Credential = contact.Credential; ManifestEntry = contact.ManifestEntry; } }
            public override string ToString() { return GetType().Name + "(" + Credential?.UserName + "," + ManifestEntry?.Path?.ToRootedPath() + ")"; }
        }

        class JournalEvent : EventBase
        {
            /// <summary>
            /// The journaled entry that ProcessJournal appends to _messages.
            /// </summary>
            public ILogMessageTemplate Message { get; }
            public JournalEvent(ILogMessageTemplate message) { Message = message; }
        }
    }
}
