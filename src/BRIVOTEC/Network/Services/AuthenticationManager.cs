/*
 * Keeps the authentication sessions of one network adapter and passes authentication messages to
 * them. The constructor registers the instance with the adapter's service dispatcher, using a
 * selector that accepts only authentication-kind messages, so the dispatcher routes those messages
 * to Transact. TransactAsync then finds or creates the session for the message's direction and
 * address pair and forwards the message to it. Sessions live in a dictionary keyed by DeriveKey
 * and guarded by locking that dictionary, and Dispose disposes and clears them once.
 */
using System;
using System.Threading.Tasks;
using Common;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Network.Services
{
  /// <summary>Handler of cube.net authentication control messages.</summary>
  public class AuthenticationManager : IAuthenticationManager, IDisposable, INetworkNodeAsync, INetworkNode
  {
    /// <summary>
    /// Sessions keyed by DeriveKey; every member that reads or changes this dictionary locks it
    /// first.
    /// </summary>
    protected readonly Dictionary<string, IAuthenticationSession> _entries;
    protected readonly Dictionary<DateTime, IAuthenticationSession> _pendingrequests = new Dictionary<DateTime, IAuthenticationSession>();
    private bool _wasdisposed;
    private int _id;
    public INetworkAdapter Adapter { get; }
    public NetworkAddress Address { get { return Adapter.LocalAddress; } }
    public ISecurityProvider Security { get { return NetworkAddressManager.Security; } }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while sessions are added or
    /// removed.
    /// </summary>
    public IEnumerable<IAuthenticationSession> Sessions { get { lock (_entries) { return _entries.Values.ToList(); } } }
    
    public AuthenticationManager(INetworkAdapter adapter)
    {
      Adapter = adapter ?? throw new ArgumentNullException("adapter");
      // The dispatcher comes from the adapter, and the registration below is what makes
      // authentication messages reach this instance.
      Adapter.GetService(out IServiceDispatcher dispatcher);

      _id = ObjectNumberFactory.GetNextID();
      _entries = new Dictionary<string, IAuthenticationSession>();
      
      // register as message consumer and transaction handler.
      dispatcher.RegisterService(this, MessageSelector);
    }
    
    private static bool MessageSelector(Message message)
    {
      return message.GetMessageType().Kind == MessageKind.AuthenticationMessage;
    }

    // used for verbose tracing.
    protected virtual bool ShowVerbose
    {
      get { return ClassTrace.IsTraceEnabled(typeof(CubeAuthenticationVerboseTraceFlag)); }
    }

    public override string ToString()
    {
      return "AuthMgr(" + Adapter.LocalAddress.NetworkName + ")";
    }

    protected void Trace(string message)
    {
      Trace(ShowVerbose, LogSeverity.debug, message);
    }

    protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
    {
      if (condition)
        Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
    }

    protected void Warning(string message, params object[] data)
    {
      Trace(true, LogSeverity.warning, message, data);
    }
    
    protected void Warning(bool condition, string message, params object[] data)
    {
      Trace(condition, LogSeverity.warning, message, data);
    }
    
    protected static void Check(bool condition, string message)
    {
      if (!condition)
      {
        throw new AuthenticationException(message);
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!_wasdisposed)
      {
        _wasdisposed = true;
        // Sessions are handed to the disposal context and the dictionary is emptied under the
        // lock, so later lookups find nothing; the using block ends only after the lock is
        // released.
        using (var dispose = new DisposalContext(true))
        {
          lock (_entries)
          {
            dispose.AddDisposal(_entries.Values);
            _entries.Clear();
          }
        }

        if (0 < _pendingrequests.Count)
          Trace(true, LogSeverity.warning, "W5194-04: authentication manager disposing with " + _pendingrequests.Count + " pending requests.");
      }
    }

    /// <summary>
    /// Returns the session stored under the key for this direction and address pair; a missing one
    /// is created and stored only when createif is true, otherwise null is returned.
    /// </summary>
    public IAuthenticationSession AcquireSession(NetworkAddress origin, NetworkAddress destination, bool createif, bool isresponder = false)
    {
      origin = origin ?? throw new ArgumentNullException("origin");
      destination = destination ?? throw new ArgumentNullException("destination");
      string key = DeriveKey(origin, destination, isresponder);
      IAuthenticationSession session;

      lock (_entries)
      {
        // Lookup and insert happen under one lock, so two concurrent callers with the same key
        // cannot both add a session.
        if (!_entries.TryGetValue(key, out session) && createif)
        {
          session = CubeNetAuthenticationFactory.CreateSession(this, origin, isresponder, null, destination);
          _entries.Add(key, session);
          Trace(ShowVerbose, LogSeverity.debug, "M4074-10: CUBE.NET session [" + session + "] for " + session.ToDebugString() + " created.");
        }
        else if (session != null)
          Trace(false, LogSeverity.network, "M4074-60: session [" + session + "] for (" + session.ToDebugString() + ") acquired.");
        else
          Trace(ShowVerbose, LogSeverity.warning, 
            "W4074-61: authentication session (" + origin + ", " + destination + ", " + isresponder + ") not found.", Log.GetStackTrace());
      }

      return session;
    }

    public CubeNetCertificate AcceptCertificate(CubeNetCertificate netcert)
    {
      netcert = ((IAuthenticationManager)this).Security.LoadCertificate(netcert);
      // The loaded certificate must validate, otherwise an AuthenticationException with E4074-10
      // is thrown and nothing is registered.
      Check(((IAuthenticationManager)this).Security.ValidateCertificate(netcert) == CertificateValidationResult.Validated, "E4074-10: bad signature.");
      NetworkAddressManager.AM.Register(netcert);
      
      return netcert;
    }

    /// <summary>
    /// Removes only the dictionary entry and does not dispose the session; returns false when no
    /// entry had the session's key.
    /// </summary>
    public bool DiscardSession(IAuthenticationSession session)
    {
      var key = DeriveKey(session.Origin, session.Destination, session.IsResponder);
      bool result;

      lock (_entries)
      {
        result = _entries.Remove(key);
      }

      return result;
    }

    /// <summary>
    /// A session whose key is already present replaces the stored one, with a warning when verbose
    /// tracing is on; the replaced session is not disposed here.
    /// </summary>
    public void RegisterSession(IAuthenticationSession session)
    {
      var key = DeriveKey(session.Origin, session.Destination, session.IsResponder);

      lock (_entries)
      {
        if (!_entries.TryGetValue(key, out IAuthenticationSession entry))
          _entries.Add(key, session);
        else
        {
          Warning(ShowVerbose, "W5200-05: CUBE.NET authentication session exists, replacing.", key);
          _entries[key] = session;
        }
      }
    }

    public IEnumerable<Message> Transact(Message message)
    {
      // Blocks the caller until the asynchronous transaction finishes.
      return TransactAsync(message).Result; 
    }
    
    public async Task<Message[]> TransactAsync(Message input)
    {
      bool isrequest = input.IsRequest;
      var output = null as Message[];
      // A request is keyed as responder with origin = sender and destination = recipient, and may
      // create a session; a reply is keyed as client with origin = recipient and destination =
      // sender, and never creates one.
      var session = ((IAuthenticationManager)this).AcquireSession(isrequest ? input.Sender : input.Recipient, isrequest ? input.Recipient : input.Sender, isrequest, isrequest);
      
      if(session != null)
      {
        var reply = await session.Transact(input);
        if (reply != null)
          output = new[] {reply};
      }
      
      // Callers always get an array, which is empty when no session was found or the session gave
      // no reply.
      output = output ?? new Message[0];
      return output;
    }
    
    /// <summary>
    /// For example, a responder with origin SAddress A and destination B gets key server:A:B, while
    /// the same pair on the initiating side gets client:A:B.
    /// </summary>
    protected static string DeriveKey(NetworkAddress origin, NetworkAddress destination, bool responder)
    {
      return (responder ? "server" : "client") + ":" + origin.SAddress + ":" + destination.SAddress;
    }
  }
}
