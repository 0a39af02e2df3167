using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Security.OAuth
{
    /// <summary>
    /// Shared manager for authentication access-token lifetime.  Each service
    /// (URI) must use different account credentials.  However, the manager coalesces
    /// multiple requests from the same (URI, account) request into a single authentication.
    /// </summary>
    public class AccessTokenManager
        : StatefulObject
    {
        // FIELDS

        private readonly Dictionary<String, AccessTokenEntry> _entries;
        /// <summary>
        /// Lazy's default mode builds exactly one manager, even when several threads read Instance
        /// first at the same time.
        /// </summary>
        private static readonly Lazy<AccessTokenManager> _instance = new(() => new AccessTokenManager());

        // PROPERTIES

        /// <summary>
        /// Return the shared access-token manager.
        /// </summary>
        public static AccessTokenManager Instance
        {
            get { return _instance.Value; }
        }

        // CONSTRUCTORS

        /// <summary>
        /// Private singleton manager constructor.
        /// </summary>
        private AccessTokenManager()
        {
            // _entries is a plain Dictionary. The public static methods never touch it directly;
            // they only queue events, so it is read and changed only inside the handlers
            // registered here.
            _entries = new Dictionary<String, AccessTokenEntry>();
            AddHandler<AcquireTokenEvent>(ProcessAcquireToken);
            AddHandler<AuthenticationResultEvent>(ProcessAuthenticationResult);
            AddHandler<RegisterTokenEvent>(ProcessRegisterToken);
            AddHandler<ClearEvent>(ProcessClear);
        }

        // OVERRIDES

        /// <summary>
        /// Emit diagnostic trace messages for events and access-token entries.
        /// </summary>
        protected override Boolean ShowEvents
        {
            get { return ClassTrace.IsTraceEnabled(typeof(AccessTokenManager)); }
        }

        /// <summary>
        /// Emit diagnostic trace messages for access-token entries.
        /// </summary>
        protected static Boolean ShowClient
        {
            get { return ClassTrace.IsTraceEnabled(typeof(AccessTokenManager)); }
        }

        /// <summary>
        /// Emit verbose messages.
        /// </summary>
        protected Boolean Verbose
        {
            get { return ClassTrace.IsTraceEnabled(GetType()); }
        }

        /// <summary>
        /// Acquire an access-token to a service from an OAuth authenticator.  Service URL, Username, and Password are required properties.
        /// </summary>
        /// <param name="qtoken">An access-token request.</param>
        /// <returns>A valid access-token with an expiration timestamp.</returns>
        public static AccessToken AcquireToken(TokenRequest qtoken, CredentialFactory credential)
        {
            // Synchronous form of AcquireTokenAsync. It waits for the queued event to finish
            // before reading Result.
            return Instance.QueueEvent(new AcquireTokenEvent(qtoken, credential)).WaitAndValidate().Result;
        }

        /// <summary>
        /// Acquire an access-token to a service from an OAuth authenticator.  Service URL, Username, and Password are required properties.
        /// </summary>
        /// <param name="qtoken">An access-token request.</param>
        /// <returns>A valid access-token with an expiration timestamp.</returns>
        public static Task<AccessToken> AcquireTokenAsync(TokenRequest qtoken, CredentialFactory? credential = null)
        {
            // A null credential is enough only when this (user, URI) entry already holds a valid
            // token, or already built its credential object on an earlier call; otherwise the
            // request fails with NotSupportedException.
            return Instance.QueueEvent(new AcquireTokenEvent(qtoken, credential)).Task;
        }

        /// <summary>
        /// Dependency-inject a pre-declared access-token to a service.  Service URL and Username are required properties.
        /// </summary>
        /// <param name="qtoken">An access-token request.</param>
        /// <returns>A valid access-token.</returns>
        public static Task RegisterToken(TokenRequest qtoken, AccessToken atoken)
        {
            // The token's lifetime is counted from the moment this event is processed, not from
            // when the token was issued.
            return Instance.QueueEvent(new RegisterTokenEvent(qtoken, atoken)).Task;
        }

        /// <summary>
        /// Clear all cached access-token entries.
        /// </summary>
        public static void Clear()
        {
            // Pending acquisitions are failed rather than dropped, so no caller is left waiting.
            Instance.QueueEvent(new ClearEvent()).WaitAndValidate();
        }

        // EVENT HANDLERS

        /// <summary>
        /// Acquire a new access-token, or registry an existing one.
        /// </summary>
        /// <param name="e">acquire-access-token event object.</param>
        private void ProcessAcquireToken(AcquireTokenEvent e)
        {
            // The first request for a (user, URI) pair creates its entry; later requests share it.
            AccessTokenEntry entry = GetEntry(e.Request, true);
            try
            {
                // Every call replaces the entry's credential factory, but the credential object
                // itself is built at most once per entry.
                entry.WithCredential(e.Credential).Start(e);
            }
            catch (Exception ex)
            {
                // Start throws before it queues e, so this is the only completion e gets. Waiters
                // already queued on the entry are left alone.
                Warning(true, "W4514-13: ATM client " + entry.ToDebugString() + " acquisition error: " + ex.Message, ex);
                e.Complete(ex);
            }
        }

        /// <summary>
        /// Access-token authentication process was completed.
        /// </summary>
        /// <param name="e">authentication result event object.</param>
        private void ProcessAuthenticationResult(AuthenticationResultEvent e)
        {
            // The authentication outcome is applied here, on the manager's event processing, and
            // not in the task continuation that produced it.
            e.Entry.Complete(e.Token, e.Error);
        }

        /// <summary>
        /// Pre-register an existing access-token.
        /// </summary>
        /// <param name="e">register access-token event object.</param>
        private void ProcessRegisterToken(RegisterTokenEvent e)
        {
            Exception? result = null;
            try
            {
                var entry = GetEntry(e.Request, true);
                // Any events already waiting on this entry also receive the injected token.
                entry.Complete(e.Token, null);
                Trace(Verbose, "M4657-04: ATM client "+entry.ToDebugString()+" registered.");
            }
            catch (Exception ex)
            {
                Warning(true, "W4655-10: ATM registration error: " + ex.Message, ex);
                result = ex;
            }
            // A null result reports success to the caller.
            e.Complete(result);
        }

        /// <summary>
        /// Clear all access-token entries.
        /// </summary>
        /// <param name="e">cache clear event object.</param>
        private void ProcessClear(ClearEvent e)
        {
            // Waiters are failed before the entries are dropped; an entry removed first would
            // leave its waiters unanswered.
            foreach (AccessTokenEntry? entry in _entries.Values) entry.Complete(null, new ObjectDisposedException("AccessTokenManager"));
            _entries.Clear();
            e.Complete(null);
        }

        /// <summary>
        /// Retrieve an access-token authenticator instance for a given service URL and authentication.
        /// </summary>
        /// <param name="qtoken">access-token request.</param>
        /// <param name="createif">set true to create a new entry if not found.</param>
        /// <returns>A web services token client.</returns>
        private AccessTokenEntry GetEntry(TokenRequest qtoken, Boolean createif)
        {
            String searchkey = (new[] { qtoken.UserName, qtoken.URI }).OfType<string>().ToSeparatorList("@");
            // The lookup must always run, because it is what assigns entry when the key exists. A
            // new entry is made only when the key is missing and createif is set.
            if (!_entries.TryGetValue(searchkey, out AccessTokenEntry? entry) & createif) // creates OR a gets (and NOT &)
            {
                entry = new AccessTokenEntry(qtoken);
                _entries.Add(searchkey, entry);
                Trace(Verbose, "M4287-02: ATM client " + entry.ToDebugString()+" added.");
            }
            return entry;
        }

        // CLASSES

        /// <summary>
        /// Abstract base class for an access-token event object.
        /// </summary>
        private abstract class TokenEvent
            : WaitableEventTaskBase<AccessToken>
        {
            /// <summary>
            /// Request resource URI to request an access-token.
            /// </summary>
            public String ResourceURI { get { return Request.URI; } }

            /// <summary>
            /// Requestor user-name to request an access-token.
            /// </summary>
            public String UserName { get { return Request.UserName; } }

            /// <summary>
            /// Address access-token request fields in detail.
            /// </summary>
            public TokenRequest Request { get; }

            /// <summary>
            /// Create an access-token event object.
            /// </summary>
            /// <param name="request">access-token request object.</param>
            public TokenEvent(TokenRequest request)
            {
                Request = request;
            }
        }

        /// <summary>
        /// Token acquisition event object.  Required for processing thread to schedule work.
        /// </summary>
        private class AcquireTokenEvent
            : TokenEvent
        {
            /// <summary>
            /// Credential factory for access-token authentication.
            /// </summary>
            public CredentialFactory Credential { get; }

            /// <summary>
            /// Create a access-token-acquisition event object.
            /// </summary>
            /// <param name="qtoken">access-token request.</param>
            /// <param name="credential">credential factory delegate.</param>
            public AcquireTokenEvent(TokenRequest qtoken, CredentialFactory credential)
                : base(qtoken)
            {
                Credential = credential;
            }
        }

        /// <summary>
        /// Access-token authentication event.
        /// </summary>
        private class AuthenticationResultEvent
            : EventBase
        {
            /// <summary>
            /// Indicates an error occurred.
            /// </summary>
            public Exception? Error { get; }

            /// <summary>
            /// Acquired access-token.
            /// </summary>
            public AccessToken? Token { get; }

            /// <summary>
            /// Acquisition entry.
            /// </summary>
            public AccessTokenEntry Entry { get; }

            /// <summary>
            /// Create an access-token event object.
            /// </summary>
            /// <param name="entry">authentication entry.</param>
            /// <param name="token">access-token from authentication.</param>
            /// <param name="error">error exception, if occured.</param>
            public AuthenticationResultEvent(AccessTokenEntry entry, AccessToken? token, Exception? error = null)
            {
                Entry = entry;
                Token = token;
                Error = error;
            }
        }

        /// <summary>
        /// Register an existing access-token.
        /// </summary>
        private class RegisterTokenEvent
            : TokenEvent
        {
            /// <summary>
            /// Access-token request to register.
            /// </summary>
            public AccessToken Token { get; }

            /// <summary>
            /// Create an event object to register an existing access-token.
            /// </summary>
            /// <param name="request">access-token request.</param>
            /// <param name="token">access-token.</param>
            public RegisterTokenEvent(TokenRequest request, AccessToken token)
                : base(request)
            {
                Token = token;
            }
        }

        /// <summary>
        /// Clear all cached access-token entries.
        /// </summary>
        private class ClearEvent
            : WaitableEventBase
        {
            /// <summary>
            /// Create an event object the clear the access-token cache.
            /// </summary>
            public ClearEvent() { }
        }

        /// <summary>
        /// Entry class to create, authenticate, and acquire access-tokens from OAuth servers.
        /// </summary>
        private class AccessTokenEntry
        {
            // FIELDS

            private readonly Lazy<WebAuthenticationClient> _client;
            /// <summary>
            /// Events waiting on the current authentication; they are all completed together by
            /// Complete.
            /// </summary>
            private readonly WaitableEventQueue<AcquireTokenEvent> _waiters;
            private CredentialFactory? _credentialfactory;
            private readonly Lazy<Object?> _credential;
            /// <summary>
            /// The most recently started authentication task.
            /// </summary>
            Task<AccessToken?>? _acquiretoken;
            AccessToken? _token;

            /// <summary>
            /// Return target URI address for access-token entry.
            /// </summary>
            public String URI { get { return Request.URI; } }

            /// <summary>
            /// Return authenticator interface instance.
            /// </summary>
            public WebAuthenticationClient Client { get { return _client.Value; } }

            /// <summary>
            /// Return authentication credential instance.
            /// </summary>
            public object? Credential { get { return _credential.Value; } }

            /// <summary>
            /// Return the user-name associated with the access-token entry.
            /// </summary>
            public String UserName { get { return Request.UserName; } }

            /// <summary>
            /// Return the specific access-token request fields.
            /// </summary>
            protected TokenRequest Request { get; }

            /// <summary>
            /// Describe the last access-token system error.
            /// </summary>
            public Exception? Error { get; private set; }

            /// <summary>
            /// Return the access-token expiration timestamp.
            /// </summary>
            public DateTime Expires { get; private set; }

            // CONSTRUCTORS

            /// <summary>
            /// Create a new access-token entry object.
            /// </summary>
            /// <param name="request">access-token request.</param>
            public AccessTokenEntry(TokenRequest request)
            {
                Request = request;
                // One client per entry, built only when a token must first be fetched.
                _client = new(() => new WebAuthenticationClient(URI));
                // With PublicationOnly an exception is not cached, so a failing credential factory
                // is called again on the next attempt. A credential that was built once is kept
                // even after WithCredential installs a new factory.
                _credential = new Lazy<object?>(ValidateCredential, LazyThreadSafetyMode.PublicationOnly);
                _waiters = new WaitableEventQueue<AcquireTokenEvent>();
            }

            // METHODS

            /// <summary>
            /// Describe access-token entry parameters.
            /// </summary>
            /// <returns>debug message.</returns>
            public String ToDebugString()
            {
                return "(" + UserName + "|" + URI + ")";
            }

            /// <summary>
            /// Find a user-specific authentication credential for the service.
            /// </summary>
            /// <returns>authentication credential.</returns>
            /// <exception cref="NotSupportedException">A credential was not located for the specified access-token request.</exception>
            private object ValidateCredential()
            {
                if (_credentialfactory != null)
                {
                    return _credentialfactory.Invoke(URI, UserName);
                }
                throw new NotSupportedException("E4656-09: access-token credential (" + UserName + ", " + URI + ") factory unavailable.");
            }

            /// <summary>
            /// Assign a credential factory delegate to the access-token entry.
            /// </summary>
            /// <param name="credential">access-token credential factory.</param>
            /// <returns>access-token entry.</returns>
            public AccessTokenEntry WithCredential(CredentialFactory credential)
            {
                _credentialfactory = credential;
                return this;
            }

            /// <summary>
            /// Start acquire and allocate an access-token, or if a valid one already exists, complete the event immediately.
            /// </summary>
            /// <param name="e">acquire-access-token event object.</param>
            public void Start(AcquireTokenEvent e)
            {
                // A missing or expired token starts a new authentication; otherwise the event is
                // answered from the cache.
                if (!IsTokenValid())
                {
                    Instance.Trace(ShowClient, "M4679-06: ATM client " + ToDebugString() + " acquire credential ...");
                    // Reading Credential may throw NotSupportedException before e is queued;
                    // ProcessAcquireToken catches that.
                    _acquiretoken = Client.Authenticate(Credential);
                    _waiters.Enqueue(e);
                    // The continuation only posts the outcome back as an event; waiters are
                    // completed in ProcessAuthenticationResult.
                    _acquiretoken.ContinueWith((t) =>
                    {
                        Exception? error = null;
                        AccessToken? atoken = null;
                        // A faulted task carries Exception, while a cancelled one does not, so
                        // cancellation is checked separately. Result is read only after both
                        // checks, because reading it on a failed task would throw.
                        if (t.Exception != null)
                        {
                            Instance.Warning(ShowClient, "W4287-16: ATM client " + ToDebugString() + " error [" + t.Exception.GetType().Name + "]:", t.Exception);
                            error = t.Exception;
                        }
                        else 
                        {
                            if (t.IsCanceled)
                            {
                                error = new TaskCanceledException();
                            }
                            else
                            {
                                Instance.Trace(ShowClient, "M4287-05: ATM client " + URI.Quote() + " succeeded.");
                                atoken = t.Result;
                            }
                        }
                        Instance.QueueEvent(new AuthenticationResultEvent(this, atoken, error));
                    });

                    Instance.Trace(ShowClient, "M4287-05: ATM client " + URI.Quote() + " start ...");
                }
                else
                {
                    // Answered at once with the cached token and the last recorded Error.
                    e.Result = _token;
                    e.Complete(Error);
                }
            }

            public void Complete(AccessToken? token, Exception? error)
            {
                if (error == null)
                {
                    // A 20-second margin makes the token count as expired early. Example:
                    // expires_in 3600 gives a token that is valid for 3580 seconds from now. A
                    // value of zero or below means it never expires. With no error, token must be
                    // non-null.
                    if (0 < token!.expires_in) Expires = DateTime.UtcNow.AddSeconds(token.expires_in - 20); else Expires = DateTime.MaxValue;
                    _token = token;
                    Instance.Trace(ShowClient, "M4679-05: ATM client " + ToDebugString() + " token assigned, expires " + Expires.ToString("O")+".");
                    // Every waiting event receives the same token.
                    _waiters.Complete(null, (u) => u.Result = _token);
                }
                else
                {
                    // All waiters fail with the same error; a previously cached _token and its
                    // Expires are kept.
                    _waiters.Complete(error, null);
                }
            }

            /// <summary>
            /// Is an access-token assigned and non-expired?
            /// </summary>
            private Boolean IsTokenValid()
            {
                Boolean result = false;
                if (_token != null)
                {
                    // DateTime.MaxValue, used for tokens that never expire, keeps this true.
                    result = DateTime.UtcNow < Expires;
                }
                return result;
            }
        }

        /// <summary>
        /// Credential factory delegate.
        /// </summary>
        /// <param name="uri">service location.</param>
        /// <param name="username">user-name to authenticate with token service.</param>
        /// <returns>credential object.</returns>
        public delegate Object? CredentialFactory(string uri, string username);
    }
}
