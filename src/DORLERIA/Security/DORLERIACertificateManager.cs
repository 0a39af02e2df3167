/*
 * Caches security contexts by certificate and by user name, serialising registration and lookup
 * through the StatefulObject event queue. Registrations and loads go to a CertificateEntry keyed
 * by certificate identifier, whose first queued registration starts a background analysis that
 * creates or updates the UserEntry for the context's user name. Lookups go to a UserEntry, which
 * answers at once, parks the request until analysis or a resolver factory finishes, or fails.
 * Factory results come back as RegisterEvent or ResolverErrorEvent, so they take the same
 * registration path as any other context.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Diagnostics;
using Common;
using DORLERIA.Security.Data;
using DORLERIA.Security.Resolver;
using DORLERIA.Validation;
using Common.Stateful;
using Security.Context;

namespace DORLERIA.Security;

public class DORLERIACertificateManager :StatefulObject,ICertificateManager
{
    /// <summary>
    /// A queued request for a user's context; Factory, when set, lets the user entry fetch a
    /// missing context, and NoThrow turns an unknown user into a null result.
    /// </summary>
    private class LookupEvent:WaitableEventTask<ISecurityContext>
    {
        public bool NoThrow { get; }
        
        public Func<Task<ISecurityContext>> Factory  { get; }
        public string UserName { get; }
    
        public LookupEvent(string username,Func<Task<ISecurityContext>> factory = null, bool nothrow = false)
        {
            UserName  = username;
            Factory   = factory;
            NoThrow   = nothrow;
        }
        
        public override void Complete(Exception error = null)
        {
            base.Complete(error);
        }

        public override string ToString()
        {
            return GetType().Name;
        }
    }

    private class RegisterEvent : WaitableEventTaskBase<ISecurityContext>
    {
        public ISecurityContext Security { get; }

        public RegisterEvent(ISecurityContext security)
        {
            Security = security;
        }
    }

    private class CertificateEvent:EventBase
    {
        private CertificateEntry certificateEntry;
        private Exception        error;

        public CertificateEvent(CertificateEntry certificateEntry,Exception error)
        {
            this.certificateEntry = certificateEntry;
            this.error            = error;
        }       
    }
    
    private class ResolverErrorEvent : EventBase
    {
        public string UserName { get; }
        public Exception Error { get; }

        public ResolverErrorEvent(string username,Exception error)
        {
            UserName = username;
            Error    = error;
        }
    }
    
    
    /// <summary>
    /// Per-certificate state: the context awaiting analysis, the UserEntry it resolved to or the
    /// analysis error, and registrations waiting for that outcome.
    /// </summary>
    class CertificateEntry
    {
        private readonly object        _syncroot;

        private          ISecurityContext 
                                       _current;

        private readonly WaitableEventQueue<RegisterEvent>
                                       _waiters;

        public string ID { get; }
        public ISecurityContext     Current => _current;
        
        public Exception            Error { get; private set; }
        private DORLERIACertificateManager Parent { get; }
        
        public UserEntry            User { get; private set; }
        
        public CertificateEntry(DORLERIACertificateManager parent, string certid)
        {
            ID            = certid;
            Parent        = parent;
            
            _syncroot     = new object();
            _waiters      = new WaitableEventQueue<RegisterEvent>();
        }

        // ReSharper disable once InconsistentNaming
        public bool Enqueue(RegisterEvent e)
        {
            // Returns true when e is queued and will be completed by AnalyzeWork, and false when
            // the user is already known and e.Result is set for the caller to complete.
            bool result;
            lock (_syncroot)
            {
                // Only the first context registered for this certificate is kept unless its analysis
                // failed; later ones just wait for the analysis result.
                if(_current == null || Error != null)
                {
                    _current = e.Security;
                    Error    = null;
                }

                if(User == null)
                {
                    result      = _waiters.Enqueue(e);

                    // Analysis starts only when the queue goes from empty to one entry, so
                    // concurrent registrations share a single background run that completes them
                    // all.
                    if (1 == _waiters.Count)
                    {
                        Task.Factory.StartNew(AnalyzeWork);
                    }

                    result = true;
                }else{
                    e.Result = User.Security;
                    result = false;
                }
            }
            // A known user is refreshed with its own context so lookups queued behind a
            // pending factory are released.
            if(!result)
                User.SetSecurity(User.Security);
            return result;
        }

        /// <summary>
        /// Used by LoadCertificateAsync: answers from a known user, waits on an analysis already
        /// running, or else calls factory to load the context and registers it.
        /// </summary>
        public RegisterEvent Enqueue(string certid,Func<ISecurityContext> factory)
        {
            RegisterEvent
                  request    = null;
            RegisterEvent
                  result     = null;

            lock (_syncroot)
            {
                if(User != null)
                {
                    request = new RegisterEvent(User.Security);
                    request.Result = User.Security;
                    result = request;
                }else if(Error != null)
                {
                    result = request;
                }else if(_current != null)
                {
                    // A context is already under analysis, so this request waits for its outcome
                    // without loading the certificate again.
                    request    = new RegisterEvent(null);
                    _waiters.Enqueue(request);
                }
            }

            // Reached when nothing is held yet or the last analysis failed; factory runs outside
            // the lock.
            if (request == null)
            {
                // 构造一个新的事件，并设置为新的登记请求，并注册之。
                
                request = new RegisterEvent(factory());
                // Enqueue replaces a null or failed Current with the new context, so a retry after
                // an error analyzes the newly loaded one.
                if (!Enqueue(request))
                {
                    result = request;
                }
            }

            if (result != null)
            {
                // Completes a request answered directly, passing any stored analysis error.
                result.Complete(Error);
            }

            return request;
        }

        void AnalyzeWork()
        {
            try{
                // Runs on a thread-pool task; AnalyzeCertificate creates or updates the UserEntry
                // for the user name of Current.
                UserEntry user = Parent.AnalyzeCertificate(Current);
                lock (_syncroot)
                {
                    User = user;            
                }
            }catch(Exception x){
                Error = x;
            }

            // Releases every waiting registration with the error, or with the user's context when
            // analysis succeeded.
            _waiters.Complete(Error,e=>
             {
                 e.Result = User?.Security;
             });

        }
    }
    
    /// <summary>
    /// Per-user state: the chosen context or last error, whether a resolver factory was started,
    /// and lookups waiting for either.
    /// </summary>
    private class UserEntry
    {
        private bool      _wasrequested;  // 标记为“已经请求过外部的查询项目”
        private readonly object                 _syncroot;
        private          WaitableEventQueue<LookupEvent> _waiters;
        private          bool                   _factorypending;
        
        private bool IsPending => Security == null && Error == null;
        
        protected DORLERIACertificateManager Parent { get; }
        
        public string         UserName { get; }
        
        public ISecurityContext Security { get; private set; }  
        
        public Exception      Error { get; private set; }

        public UserEntry(DORLERIACertificateManager parent,string username)
        {
            _syncroot          = new object();
            _waiters           = new WaitableEventQueue<LookupEvent>();
            
            UserName          = username;
            Parent            = parent;
        }
        
        /// <summary>
        /// Starts the factory only when no context is held and no request is outstanding; its
        /// outcome arrives later as a queued event through OnFactoryComplete. A factory that throws
        /// synchronously marks the entry failed and rethrows.
        /// </summary>
        public bool UseFactory(Func<Task<ISecurityContext>> factory)
        {
            bool result = false;
            lock (_syncroot)
            {
                if (Security == null && !_wasrequested)
                {
                    Error           = null;
                    _wasrequested    = true;
                    result            = true;
                }
            }

            if (result)
            {
                _factorypending = true;
                try{
                    factory()
                        .ContinueWith(OnFactoryComplete);
                }catch(Exception x){
                    _factorypending = false;
                    SetFailed(x);
                    throw;
                }
            }
            return result;
        }
        
        /// <summary>
        /// Keeps the first context unless a later one adds a private key. Example: a held context
        /// without a key is replaced by one with a key, while of two keyed contexts the first stays
        /// and a warning is logged. Returns true only on replacement.
        /// </summary>
        public bool SetSecurity(ISecurityContext security)
        {
            bool    result    = false;
            security          = security ?? throw new ArgumentNullException(nameof(security));
            lock (_syncroot)
            {
                _wasrequested  = false;  // 重置请求标记，以便允许未来需要的引擎刷新
                Error          = null;
                if(ReferenceEquals(Security,security)) 
                    ;
                else if(Security == null || (!Security.HasPrivateKey && security.HasPrivateKey))
                {
                    Security  = security;
                    result     = true;    
                }else
                    Parent.Warning(false, "R4516-24: security ["
                                          + security + "], ["
                                          + Security
                                          + "] was not used.");
                    
            }
            
            // While a factory is running, waiters stay queued; OnFactoryComplete clears the flag
            // before queuing its result, so the SetSecurity that follows releases them.
            if(!_factorypending)
                _waiters.Complete((Exception)null,l=>l.Result = Security);   
            
            return result;
        }

        /// <summary>
        /// Queues e while a factory or inquiry is outstanding, otherwise completes it with the
        /// stored context or error; either way completion happens elsewhere, so the caller does not
        /// complete e itself.
        /// </summary>
        public bool TrySatisfy(LookupEvent e)
        {
            bool result    = false;
            lock (_syncroot)
            {
                // 检查是否还有未完成的异步任务
                if(_factorypending){
                    Parent.Trace(true,LogSeverity.pimp,"M5043-12: factory is pending, enqueue ...");
                    _waiters.Enqueue(e);
                }
                else if(Security == null && Error == null)
                {
                    // 验读未成功检查是否曰排队挂起中 
                    Parent.Trace(true,LogSeverity.pimp,"M5043-12: inquiry seems pending ...");
                    _waiters.Enqueue(e);
                }
                else
                {
                    // 能够执行至此处的条件是：验读已经完成了或者出错了
                    // 此种情形下，直接完成验读工作即可（无论是成功还是失败的情况）
                    result    = true;
                }
            }

            if (result)
            {
                e.Result = Security;
                Parent.CompleteRequest(e, Error);
            }

            return true;
        }

        /// <summary>
        /// Stores the error and clears the request flag so a later lookup with a factory can try
        /// again, then fails every waiting lookup.
        /// </summary>
        public void SetFailed(Exception error)
        {
            lock (_syncroot)
            {
                Error         = error;
                _wasrequested = false;  // 需要恢复标记，以便允许请求引擎进行刷新操作
            }
            _waiters.Complete(Error,null);
        }

        private void OnFactoryComplete(Task<ISecurityContext> t)
        {
            _factorypending = false;
            // A result becomes a RegisterEvent only when its user name matches this entry; a
            // mismatch or a null result becomes a ResolverErrorEvent.
            if(t.Exception is {} error){
                Parent.QueueEvent(new ResolverErrorEvent(UserName,error));
            }else if(t.Result is {} result)
            {
                if(result.UserName == UserName)
                    Parent.QueueEvent(new RegisterEvent(t.Result));
                else
                    Parent.QueueEvent(new ResolverErrorEvent(UserName,
                        new
                            InvalidOperationException("E4512-13: certificate resolver result mismatch.") ) );
            }else
                Parent.QueueEvent(new ResolverErrorEvent(UserName,
                    new
                         FileNotFoundException("E4512-16: certificate resolver did not return a result for "
                                               + UserName.Quote() + ".") ) );
        }
    }
    
    /// <summary>
    /// Maps user names to entries; guarded by locking the dictionary itself.
    /// </summary>
    private readonly Dictionary<string,UserEntry>      
                                 _contextmap;

    /// <summary>
    /// Maps certificate identifiers to entries; guarded by locking the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, CertificateEntry> 
                                 _certmap;

    // ReSharper disable once InconsistentNaming
    protected  int                          ID { get; }

    public     IEnumerable<ISecurityContext>                   
                                 Contexts => GetContexts();

    public DORLERIACertificateManager(IAONProtectionService protection = null)
    {
        ID                  = ObjectIDFactory.Allocate();
        _contextmap         = new Dictionary<string, UserEntry>();
        _certmap            = new Dictionary<string, CertificateEntry>();
        // Without a protection service a PfxProtectionService is created, and a warning is logged.
        if(protection == null)
            Warning(true,"W5073-13: protection service SHOULD be provided.");
        
        Protection          = protection  ?? new PfxProtectionService();
            
        // Events queued through QueueEvent are dispatched to these handlers by type.
        this.AddHandler<LookupEvent>(ProcessLookup);
        this.AddHandler<RegisterEvent>(ProcessRegister);
        this.AddHandler<ResolverErrorEvent>(ProcessResolverError);
    }

    public IAONProtectionService Protection { get; }


    protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIACertificateManagerTraceFlag));
    public override string ToString()
    {
        return GetType().Name + "(" + ID + ")";
    }

    private void ProcessResolverError(ResolverErrorEvent e)
    {
        // Errors for users without an entry are dropped, because createif is false here.
        Get_U_Entry(e.UserName,false)?.SetFailed(e.Error);
    }

    private void ProcessRegister(RegisterEvent e)
    {
        Exception error   = null;
        ISecurityContext context = e.Security;
        bool success = false;
        try{
            string    certid    = e.Security.CertificateIdentifier;
            // False means the user was already known, and the event is completed below with the
            // result Enqueue set; an exception, for example from reading CertificateIdentifier,
            // completes it with that error.
            success = Get_C_Entry(certid).Enqueue(e);
                              
        }catch(Exception x){
            error = x;
        }
        if(!success)
            e.Complete(error); 
    }
    
    void ProcessLookup(LookupEvent e)
    {
        bool         success   = false;
        Exception    error     = null;
        try{
            // An entry is created only when a factory is given; without one an unknown user yields
            // null here.
            UserEntry user = Get_U_Entry(e.UserName,e.Factory != null);
            if(user != null){
                if(e.Factory != null)
                    user.UseFactory(e.Factory);
                
                success = user.TrySatisfy(e);
            }else if(!e.NoThrow)
                error = new FileNotFoundException("E4428-05: security context "
                                                  + e.UserName.Quote() + " was not found.");
            else
                e.Result = null;
                
        }catch(Exception x)
        {
            error = x;
        }
        // TrySatisfy takes over completion, so e is completed here only for a missing user or an
        // exception.
        if(!success)
            e.Complete(error);
    }
    
    public ISecurityContext LoadCertificate(Stream source)
    {
        return LoadCertificateAsync(source).Result;
    }

    public Task<ISecurityContext> LoadCertificateAsync(Stream source)
    {
        // The identifier is the lower-case hex SHA-1 of the whole stream, so identical bytes map
        // to the same CertificateEntry; the stream is rewound for Protection.Load and must
        // therefore be seekable.
        string certid = source.ReadArray().ToSHA1().ToHex().ToLower();
        source.Position   = 0;
        return Get_C_Entry(certid).Enqueue(certid,()=>Protection.Load(source)).Task;
    }

    // ReSharper disable once InconsistentNaming
    private CertificateEntry Get_C_Entry(string certid)
    {
        CertificateEntry result;

        lock(_certmap)
        {
            if(!_certmap.TryGetValue(certid,out result))
            {
                result  = new CertificateEntry(this,certid);
                _certmap.Add(certid,result);
            }
        }
        return result;
    }
    
    private UserEntry Get_U_Entry(string username,bool createif)
    {
        if(!UserNameValidator.IsValidUserName(username))
            throw new ArgumentException("E5028-04: username malformed.");
        
        UserEntry result;
        lock (_contextmap)
        {
            // The non-short-circuit & always runs TryGetValue; a miss with createif false leaves
            // result null.
            if (!_contextmap.TryGetValue(username, out result) & createif)
            {
                result = new UserEntry(this, username);
                _contextmap.Add(username, result);
                
                Trace(Verbose, "M4512-11: certificate " + username.Quote() + " added.");            
            }
        }
        return result;

    }

    public ISecurityContext RegisterContext(ISecurityContext context)
    {
        context = context ?? throw new ArgumentNullException(nameof(context));
        // Blocks the calling thread until the queued registration completes.
        return RegisterContextAsync(context).Result;
    }

    public Task<ISecurityContext> RegisterContextAsync(ISecurityContext context)
    {
        context = context ?? throw new ArgumentNullException(nameof(context));
        return this
           .QueueEvent(new RegisterEvent(context))
           .Task;
    }
    
    /// <summary>
    /// Waits for the lookup; with nothrow an unknown user gives null instead of a
    /// FileNotFoundException.
    /// </summary>
    public ISecurityContext LookupContext(string username,bool nothrow = false)
    {
        return this
            .QueueEvent(new LookupEvent(username,null,nothrow))
            .WaitAndValidate()
            .Result;
    }
    
    public Task<ISecurityContext> LookupContextAsync(string username,Func<Task<ISecurityContext>> factory)
    {
        return this
            .QueueEvent(new LookupEvent(username,factory))
            .Task;
    }

    private IEnumerable<ISecurityContext> GetContexts()
    {
        lock (_contextmap)
        {
            // Returns a snapshot taken under the lock; entries that hold no context yet are
            // skipped.
            return _contextmap.Values.Select(e => e.Security).OfType<ISecurityContext>().ToList();
        }
    }

    /// <summary>
    /// Called from CertificateEntry.AnalyzeWork; creates the user entry if needed and offers it the
    /// context, reporting success or failure to the statistics collector before any rethrow.
    /// </summary>
    UserEntry AnalyzeCertificate(ISecurityContext argument)
    {
        string username;
        UserEntry    result;
        try{
            username     = argument.UserName; 
            result       = Get_U_Entry(username,true);
            if(result.SetSecurity(argument))
                Trace(Verbose,"M4516-03: user " + username.Quote() + " security ["+result.Security+"] set.");

            DORLERIAStatisticsCollector.ReportEvent(this.GetType(), "AnalyzeSuccess", argument?.ToString(), null);
        }catch(Exception x){
            DORLERIAStatisticsCollector.ReportEvent(this.GetType(),"AnalyzeError",argument?.ToString(),x);
            throw;
        }
        return result;
    }

    void CompleteRequest(LookupEvent e,Exception error)
    {
        // 在一次性处理完毕的时候，强制切换线程，以避免堆栈挪爆
        DeferredCompletionWorker.Instance.QueueWork(()=>e.Complete(error));
    }
}
