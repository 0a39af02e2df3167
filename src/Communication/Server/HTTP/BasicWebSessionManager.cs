/*
 * Manages web browser sessions without single sign-on: it creates anonymous or
 * password-authenticated sessions, looks them up by Base32 identifier, and keeps a per-host
 * profile table and a registry of service objects and providers. Adding and looking up sessions go
 * through events queued on the base manager and waited on synchronously. A lookup falls back to
 * persistence when the session is not found directly. Persistence reads and writes are gated by
 * IsPersistSupported, and one lock object guards the shared tables and makes Dispose clean up only
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Communication.Interfaces;
using Communication.Server.HTTP.Implementation.Session;
using Communication.Server.HTTP.Messages;
using Communication.Server.HTTP.Implementation.Manager;
using Common;
using System.Timers;
using System.IO;

namespace Communication.Server.HTTP
{
    /// <summary>
    /// Session type with no behaviour of its own; it passes the manager and identifier to its base.
    /// </summary>
    public class BasicWebSession : WebSession0Z
    {
        public BasicWebSession(IWebSessionManager manager, byte[] id) : base(manager, id)
        {}
    }
    /// <summary>Web session manager no SSO version.</summary>
    public abstract class BasicWebSessionManager : WebSessionManager0Z, IWebSessionManager,ISessionManagerSecurity
    {
        public BasicWebSessionManager()
        {
            DisableExpiration = true;
        }

        public bool DisableExpiration { get; set; }
        /// <summary>
        /// True once Dispose has begun, since _disposed is set at the start of the first disposal.
        /// </summary>
        public virtual bool IsShutdownInProgress
        {
            get
            {
                return _disposed;
            }
        }

        /// <summary>
        /// Under the lock, the first call marks the instance disposed and forces disposing to true,
        /// while any later call sets it to false. So the first call runs base cleanup and clears
        /// the host table even if the caller passed false, and repeated calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (_syncroot)
            {
                if (!_disposed)
                {   // this is the first call to this method on instance
                    _disposed = true;
                    disposing = true;
                }
                else
                {   // this is a duplicate call to this method on instance
                    disposing = false;
                }
            }
            if (disposing)
            {
                base.Dispose(disposing);
                _hosts.Clear();
            }
        }
        
        /// <summary>
        /// Resolves a service in this order: the manager itself when it is assignable to the
        /// requested type, then the first registered provider returning non-null in registration
        /// order, then the directly registered object. The result is null when none match.
        /// </summary>
        public virtual object GetService(Type stype)
        {
            object result = null;
            if (stype.IsAssignableFrom(this.GetType()))
            {
                result = this;
            }
            else
            {
                lock (_syncroot)
                {	// first loop up combined service
                    foreach (IServiceProvider p in _serviceProviders)
                    {
                        result = p.GetService(stype);
                        if (result != null)
                        {
                            break;
                        }
                    }
                    // then look up directly
                    if (result == null)
                    {
                        // TryGetValue leaves result null when the type is not registered.
                        _serviceObjects.TryGetValue(stype,out result);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Accepts only IWebBrowserSession objects; anything else, including null, throws
        /// ArgumentException.
        /// </summary>
        public void AddSession(object sessionobject)
        {
            if(sessionobject is IWebBrowserSession)
            {
                Add((IWebBrowserSession) sessionobject);
                return;
            }
            throw new ArgumentException();
        }
        /// <summary>Adds service provider.</summary>
        public void AddService(IServiceProvider service)
        {
            lock (_syncroot)
            {
                _serviceProviders.Add(service);	
            } 
        }
        
        /// <summary>
        /// Creates a session without authentication.
        /// This is used when authentication is not supported
        /// otherwise. It can be also tests etcetera.
        /// </summary>
        public IWebBrowserSession CreateAnonymous(object context)
        {
            // CreateNew gives the session a fresh random ID. The manifest is attached before the
            // session is added, so the added session already carries it.
            var session = CreateNew();
            var manifest = ConvertToManifest(context);
            session.Attach(manifest);
            Add(session);
            return session;
        }

        /// <summary>Creates session with given pairing data.</summary>
        public virtual IWebBrowserSession CreatePairing(object pairarg)
        {            
            throw new NotSupportedException();
        }

        /// <summary>Creates authenticated session attached with given authentication data.</summary>
        public virtual IWebBrowserSession CreateAuthenticated(object autharg)
        {   
            // Returns null instead of throwing for a context that is not a password context. It
            // also returns null when decoding the opaque value or adding the session fails.
            var auth = autharg as Security.IPasswordAuthenticationContext;
            if(auth == null)
            {
                return null;
            }
            try
            {
                // The session ID is the Base32-decoded opaque value; CreateSessionID only warns if
                // it is not 32 bytes long.
                byte[] id = Base32Encoding.GetBytes(auth.Opaque);
                var session = CreateNew(id);
                Add(session);
                return session;
            }
            catch(Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Returns null for an ID that fails Base32 validation or decoding. Otherwise it tries
        /// TryGetSession first and only then queues a lookup event and blocks on its result.
        /// </summary>
        public IWebBrowserSession Lookup(string id)
        {
            IWebBrowserSession session;
            byte[] bid;

            if(!NameValidation.ValidateBase32Identifier(id) || 
                !Base32Encoding.TryGetBytes(id,out bid))
            {
                session = null;
            }
            else if((session = TryGetSession(bid)) == null)
            {   // Try lookup session using persistence in the session manager
                session = QueueEvent(new LookupEvent(bid)).WaitAndValidate().Result;
            }
            return session;
        }
        
        /// <summary>
        /// Profiles without a host name are ignored, even when isdefault is true. A repeated host
        /// name replaces the earlier profile, and a later default replaces the earlier default.
        /// </summary>
        public virtual void AddHostProfile(HostProfile profile,bool isdefault)
        {
            if(profile.HostName != null)
            {
                lock(_syncroot) 
                {
                    _hosts[profile.HostName] = profile;
                    if(isdefault)
                    {
                        _defaulthost = profile;
                    }
                }
            }
        }
        /// <summary>
        /// Falls back to the default profile for a null or empty name or an unknown host, and
        /// throws when there is no default either.
        /// </summary>
        public virtual HostProfile GetHostProfile(string hostname)
        {
            HostProfile result;
            // result is must be not null or we can throw
            // an exception later
            if(string.IsNullOrEmpty(hostname) || !_hosts.TryGetValue(hostname,out result))
            {
                result = _defaulthost;
            }
            if(result == null)
            {
                throw new Exception("[XMYCEGBXY2] host profile not found for '" + hostname + "'; no default available.");
            }
            return result;
        }

        /// <summary>
        /// Blocks the caller until the queued add event completes, and returns the session that
        /// event yields.
        /// </summary>
        public IWebBrowserSession Add(IWebBrowserSession session)
        {
            return QueueEvent(new SessionAddEvent(session)).WaitAndValidate().Result;
        }
        /// <summary>
        /// Triggers persistence.
        /// </summary>
        public void Persist(IWebBrowserSession session)
        {
            // Stores the manifest under the reserved key $manifest.
            PersistItem(session,"$manifest",session.Manifest);
        }
        public void PersistItem(IWebBrowserSession session,string key,object value)
        {
            OnPersistItem(session,key,value);
        }
        /// <summary>
        /// Returns null without consulting the store when persistence is not supported.
        /// </summary>
        public virtual object LoadItem(IWebBrowserSession session,string key)
        {
            if(IsPersistSupported)
            {
                return OnPersistLookup(session,key);
            }
            return null;
        }
        /// <summary>
        /// Adds a new service object to a service collection inside manager.
        /// This can be then fetch as a service object.
        /// </summary>
        public virtual void AddService(Type serviceType,object obj)
        {
            lock(_syncroot)
            {
                if(_serviceObjects.ContainsKey(serviceType))
                {
                    Log.Warning("[BasicWebSessionManager] overwriting service binding [{0}].",serviceType.FullName);
                }
                _serviceObjects[serviceType] = obj;
            }
        }

        // Callback from sessions.
        public void SessionChanged(IWebBrowserSession session)
        {
        }


        /// <summary>
        /// The ID is fixed before the session object is built, and the session is marked blank
        /// before callers attach data or add it.
        /// </summary>
        protected virtual IWebBrowserSession CreateNew(byte[] id=null)
        {
            id = CreateSessionID(id);
            var session = CreateSession(id);
            session.SetBlank();
            return session;
        }
        /// <summary>
        /// Builds a session prepared for loading from persistence; returns null when persistence is
        /// not supported.
        /// </summary>
        protected override IWebBrowserSession CreateForLoad(byte[] id)
        {
            IWebBrowserSession session = null;
            if(IsPersistSupported)
            {
                session = CreateSession(id);
                session.PrepareForLoad();
            }
            return session;
        }
        /// <summary>
        /// Looks up one persisted item and deserializes its content by content type. A missing or
        /// unsuccessful response yields null, and so does any exception, including one from
        /// deserialization; exceptions are logged as warnings.
        /// </summary>
        protected override object OnPersistLookup(IWebBrowserSession session,string key)
        {
            object data = null;
            try
            {
                var request = CreateLookupRequest(session,key);
                var response = OnPersistLookup(request);

                if(response != null && response.Success)
                {
                    data = SessionDataSerializer.Deserialize(response.ContentType,response.Content);
                    // Authentication lookups are additionally traced with the found value.
                    if(key == "$authentication")
                    {
                        TraceAuthentication("M3018-10: WEB session [" + session + "] found authentication [" + (data != null ? data.ToString() : null) + "].");
                    }
                }
            }
            catch(Exception xif)
            {
                Log.CreateWarning().WithHeader("{0}","E2396-02: session manager "
                    + "[" + this + "] lookup error [" + xif.GetType().Name + "] ignored:").
                        WithExceptionData(xif).Submit();
            }
            return data;
        }
        /// <summary>Drops the session (current or specified).</summary>
        protected virtual void Drop(IWebBrowserSession session)
        {
            PersistExpire(session);
        }
        protected virtual void PersistExpire(IWebBrowserSession session)
        {}
        /// <summary>
        /// Writes happen only with persistence support and when a request could be built; otherwise
        /// the item is not persisted and nothing is reported.
        /// </summary>
        protected override void OnPersistItem(IWebBrowserSession session,string key,object value)
        {
            if(IsPersistSupported)
            {   
                var request = CreatePersistRequest(session,key,value);
                if(request != null)
                {
                    OnPersistWrite(request);
                }
            }
        }

        /// <summary>
        /// A null ID gets 32 fresh bytes from the cryptographic random generator. A supplied ID is
        /// returned unchanged, and a wrong length only logs a warning.
        /// </summary>
        protected byte[] CreateSessionID(byte[] id)
        {
            if(id == null)
            {	// Use crypto service to take 32 fresh random bytes
                id = new byte[32];
                var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
                rng.GetBytes(id);
            }
            else if(id.Length != 32)
            {	// This can cause interoperability issues because we can
                // not trust that client adheres to our requirements.
                Log.Warning("[BasicWebSessionManager] suspicious ID passed to [CreateSessionID].");
            }
            return id;
        }
        /// <summary>
        /// Timer handler; it purges only while DisableExpiration is false, and the constructor sets
        /// it to true.
        /// </summary>
        private void OnPurgeTimerElapsed(object sender,ElapsedEventArgs e)
        {
            if(!DisableExpiration)
            {   // Support disabling expiration from outside
                Trace("session manager maintenance [{0}].");
                Purge();
            }
        }
        protected virtual void Purge()
        {
            // Not used in this version
        }

        /// <summary>
        /// Single lock object guarding the host table, the service registries and the disposed flag
        /// transition.
        /// </summary>
        readonly object _syncroot = new object();
        /// <summary>
        /// Keyed by host name with the default ordinal comparer, so host lookups are
        /// case-sensitive.
        /// </summary>
        readonly Dictionary<string,HostProfile> _hosts = new Dictionary<string, HostProfile>();
        readonly Dictionary<Type,object> _serviceObjects = new Dictionary<Type, object>();
        readonly List<IServiceProvider> _serviceProviders = new List<IServiceProvider>();
        bool _disposed;
        /// <summary>
        /// Profile used for empty or unknown host names; null until a profile is added with
        /// isdefault true.
        /// </summary>
        HostProfile _defaulthost;
    }
}
