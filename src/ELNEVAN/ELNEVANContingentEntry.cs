using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Common;
using Common.Collections;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Client.Events;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Consensus.Statistics;
using BRIVOTEC.Contingent;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Sockets;
using BRIVOTEC.Security;
using DRATAVEL;
using DRATAVEL.Data;
using ELNEVAN.Monitoring;
using ELNEVAN.Monitoring.Abstract;
using ELNEVAN.Monitoring.Data;
using Security.X509;

namespace ELNEVAN
{
    #region ELNEVANContingentEntry
    /// <summary>
    /// Represents a CUBE contingent in the local network.
    /// </summary>
    /// <remarks>
    /// The ELNEVANContingentEntry class represents a logical entry point into a CUBE
    /// contingent network, describing the details of the connection (e.g. communication
    /// adapter, network addresses, and the security credentials).
    /// </remarks>
    /// <seealso cref="ELNEVANContingentManager"/>
    /// <seealso cref="BRIVOTEC.Contingent.ContingentManifestCache"/>
    /// <implements cref="IContingentEntry"/>
    internal class ELNEVANContingentEntry : IContingentEntry
    {
        #region private ‑ fields
        
        /// <summary>
        /// Each lazy field below is created on first access, so its task starts at most once per
        /// entry and later callers await the same task, including a faulted one.
        /// </summary>
        private readonly Lazy<Task<IContingentManifest>> _manifest;
        private readonly Lazy<Task<IContingentClientNode>> _clientnode;
        /// <summary>
        /// Keyed by the qualified user name of the certificate, so one ticket entry is shared by
        /// all requests for the same user. Guarded by a lock on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, ContingentTicketEntry> _tickets;
        /// <summary>
        /// Keyed by "ticket key in base32@node address", so every ticket and node pair gets one
        /// token entry. Guarded by a lock on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, TokenEntry> _tokens;
        private readonly Lazy<Task<INetworkAdapter>> _adapter;
        /// <summary>
        /// Endpoints supplied through Bind. They come first in the endpoint list, ahead of those
        /// from the manifest.
        /// </summary>
        private readonly OrderedSet<string> _givenendpoints;
        private readonly Lazy<IContingentViewer> _viewer;
        /// <summary>
        /// Set only through Bind, and only before the adapter task has been created. After that
        /// point it is no longer read.
        /// </summary>
        private INetworkAdapter _givenadapter;
        private readonly Lazy<Task<string[]>> _endpoints;
        private readonly Lazy<Task<IContingentSimulator>> _simulator;
        
        #endregion
        #region public ‑ fields
        
        /// <summary>
        /// Gets the network adapter.
        /// </summary>
        
        public Task<INetworkAdapter> Adapter => _adapter.Value;
        
        /// <summary>
        /// Gets the default security credential for the current instance of the ELNEVANContingentManager.
        /// </summary>
        
        public X509Certificate2 DefaultCredential
        {
            get
            {
                return ELNEVANContingentManager.Instance.DefaultCredential;
            }
        }
        
        /// <summary>
        /// Gets the contingent manifest.
        /// </summary>
        
        public Task<IContingentManifest> Manifest => _manifest.Value;
        
        /// <summary>
        /// Gets the CUBE consensus client node.
        /// </summary>
        
        public Task<IContingentClientNode> ClientNode => _clientnode.Value;

        /// <summary>
        /// Gets the name of the contingent.
        /// </summary>
        
        public string ContingentName { get; }
        
        #endregion
        #region private ‑ properties
        
        /// <summary>
        /// Gets the contingent manifest cache instance.
        /// </summary>
        
        private static ContingentManifestCache CMC
        {
            get
            {
                return ContingentManifestCache.Instance;
            }
        }
        
        #endregion
        #region public ‑ properties
        
        public Task<string[]> EndPoints => _endpoints.Value;
        
        public ELNEVANContingentManager Manager { get; }
        
        /// <summary>
        /// Gets the viewer instance for the contingent entry.
        /// </summary>
        
        public IContingentViewer Viewer => _viewer.Value;
        
        /// <summary>
        /// Gets the simulator instance for the contingent entry.
        /// </summary>
        
        public Task<IContingentSimulator> Simulator => _simulator.Value;
        
        #endregion
        #region IContingentEntry
        
        #region public ‑ fields
        
        /// <summary>
        /// This blocks the caller until the adapter task finishes, and it rethrows any fault
        /// wrapped in an AggregateException.
        /// </summary>
        INetworkAdapter IContingentEntry.Adapter => Adapter.Result;
        
        /// <summary>
        /// This blocks until the manifest has been looked up, with the same wrapping of any fault.
        /// </summary>
        IContingentManifest IContingentEntry.Manifest => Manifest.Result;
        
        #endregion
        #region public ‑ methods
        
        /// <summary>
        /// Gets a contingent manifest.
        /// </summary>
        /// <returns>
        /// An awaitable task that returns the manifest.
        /// </returns>
        
        Task<IContingentManifest> IContingentEntry.GetManifestAsync()
        {
            return Manifest;
        }

        /// <summary>
        /// Gets a specific simulator interface.
        /// </summary>
        /// <returns>
        /// Returns the simulator interface, or null if no simulator exists.
        /// </returns>
        /// <remarks>
        /// This method creates and returns a simulator object. Provided
        /// a contingent simulator is properly defined in the loaded contingent manifest,
        /// this method will return an simulator instance.
        /// </remarks>
        
        Task<IContingentSimulator> IContingentEntry.GetSimulatorAsync()
        {
            return Simulator;
        }

        /// <summary>
        /// Gets a consensus client node.
        /// </summary>
        /// <returns>
        /// An awaitable that returns a contingent client node.
        /// </returns>
        
        Task<IContingentClientNode> IContingentEntry.GetNode()
        {
            return ClientNode;
        }
        
        #endregion
        #endregion
        #region private ‑ methods
        
        /// <summary>
        /// Returns the validated manifest.
        /// </summary>
        /// <returns>
        /// An awaitable that returns the manifest.
        /// </returns>
        
        private Task<IContingentManifest> ValidateManifest()
        {
            return CMC.LookupContingent(ContingentName);
        }
        
        /// <summary>
        /// Given endpoints come first and manifest endpoints after them. The ordered set drops
        /// duplicates and keeps the first position. For example, given [a, b] and manifest [b, c]
        /// produce [a, b, c].
        /// </summary>
        private async Task<string[]> ValidateEndPoints()
        {
            var manifest = await Manifest;
            var list = new OrderedSet<string>(_givenendpoints.Concat(manifest.EndPoints));
            return list.ToArray();
        }
        /// <summary>
        /// Reading EndPoints here waits for the manifest. Bind therefore has to run before anything
        /// reads Adapter, or the given adapter and endpoints are ignored.
        /// </summary>
        private async Task<INetworkAdapter> ValidateAdapter()
        {
            var adapter = _givenadapter;
            if (adapter == null)
            {
                Trace("M4780-01: CUBE client adapter creating ...");
                adapter = new InternetNetworkAdapter();
            }
            var endpoints = await EndPoints;
            foreach (var endpoint in endpoints)
            {
                Trace($"M4776-16: CUBE client [{adapter}] connect {endpoint.Quote()} ...");
                // Every endpoint is connected on the same adapter. A failure here faults the
                // cached adapter task for the life of this entry.
                adapter.Bind(endpoint, BindAction.Connect);
            }
            return adapter;
        }
        /// <summary>
        /// The simulator has to be running before the node starts, so that it can answer when the
        /// node first connects. Both handlers are attached before Start, so no ticket or token
        /// request raised during startup is missed.
        /// </summary>
        private async Task<IContingentClientNode> ValidateClientNode()
        {
            await EnableSimulator();
            var adapter = await Adapter;
            var result = new ContingentClientNode(adapter, ContingentName);
            result.TicketEvent += OnTicketEvent;
            result.TokenEvent += OnTokenEvent;
            await result.Start();
            Log.Highlight("M4786-02: contingent client node [{0}] started.", result);
            return result;
        }
        /// <summary>
        /// async void is used because this runs detached from the ticket event. The result goes
        /// back only through CompletionCallback, so every path has to reach that call, and the
        /// catch is what keeps an exception from escaping.
        /// </summary>
        private async void AcquireTicket(ContingentTicketEventArgs e)
        {
            Exception error = null;
            var ticket = null as IContingentAccessTicket;
            try
            {
                var cert = e.Security.GetCertificate();
                ticket = await GetTicket(cert);
                // A ticket without a client certificate is treated as an error. This matches the
                // check that GetTokenEntry makes later.
                Check(ticket.ClientCertificate != null);
            }
            catch (Exception x)
            {
                error = x.PruneToSignificant();
                Log.CreateWarning().WithHeader("W4764-13: acquire ticket error: " + error.Message).WithExceptionData(error).Submit();
            }

            // The callback always runs once, with either a ticket and a null error or a possibly
            // null ticket and the pruned error.
            e.CompletionCallback(ticket, error);
        }
        private IContingentViewer ValidateViewer()
        {
            return new ContingentViewer(this, DefaultCredential);
        }
        /// <summary>
        /// This returns null when there is no manifest or the manifest has no simulator
        /// configuration. Callers have to allow for a null simulator.
        /// </summary>
        private async Task<IContingentSimulator> ValidateSimulator()
        {
            var result = null as ContingentSimulatorWrapper;
            var manifest = await Manifest;
            if (manifest != null)
            {
                var configuration = manifest.SimulatorConfiguration;
                if (configuration != null)
                {
                    result = new ContingentSimulatorWrapper();
                    result.Configuration = configuration;
                    result.Manifest = manifest;
                }
            }
            return result;
        }
        private async Task EnableSimulator()
        {
            if (Manager.EnableSimulator)
            {
                var simulator = await Simulator;
                if (simulator != null)
                {
                    await simulator.Start();
                }
            }
        }
        /// <summary>
        /// A cached token is answered synchronously through args.Token and needs no callback. Only
        /// when no token is available yet is the request marked pending and completed later through
        /// the callback.
        /// </summary>
        private async void OnTokenEvent(object sender, AccessTokenEventArgs args)
        {
            Exception error = null;
            byte[] token = null;
            var entry = GetTokenEntry(args.Ticket, args.Address);
            // CurrentToken is null while the token is still being fetched or after the fetch
            // faulted. In either case the request goes through the pending path.
            args.Token = token = entry.CurrentToken;
            if (token == null)
            {
                args.IsPending = true;
                try
                {
                    // A faulted token task stays cached in the entry, so later requests for the
                    // same ticket and node get the same error again.
                    token = await entry.Token;
                }
                catch (Exception x)
                {
                    error = x;
                }
                args.CompletionCallback(token, error);
            }
        }
        private void OnTicketEvent(object sender, ContingentTicketEventArgs e)
        {
            // IsPending has to be set before this handler returns, so the node waits for the
            // callback instead of taking the missing ticket as final.
            e.IsPending = true;
            Task.Factory.StartNew(() => AcquireTicket(e));
        }
        #endregion
        #region public ‑ constructors
        
        public ELNEVANContingentEntry(ELNEVANContingentManager manager, string contingent)
        {
            Manager = manager;
            // The name is checked before any lazy fields are built, so an invalid name leaves no
            // partly built entry behind.
            if (!BRIVOTEC.Contingent.ContingentManifestCache.IsValidContingentName(contingent))
            {
                throw new ArgumentException("E4776-14: contingent name invalid.");
            }
            
            ContingentName = contingent;
            
            _adapter = new Lazy<Task<INetworkAdapter>>(() => ValidateAdapter());
            _manifest = new Lazy<Task<IContingentManifest>>(() => ValidateManifest());
            _clientnode = new Lazy<Task<IContingentClientNode>>(() => ValidateClientNode());
            _endpoints = new Lazy<Task<string[]>>(() => ValidateEndPoints());
            
            _tickets = new Dictionary<string, ContingentTicketEntry>();
            _tokens = new Dictionary<string, TokenEntry>();
            _givenendpoints = new OrderedSet<string>();
            _viewer = new Lazy<IContingentViewer>(() => ValidateViewer());
            _simulator = new Lazy<Task<IContingentSimulator>>(() => ValidateSimulator());
        }
        
        #endregion
        #region public ‑ methods
        
        public override string ToString()
        {
            return GetType().Name;
        }
        
        #endregion
        
        #region private ‑ methods
        
        /// <summary>
        /// Writes an optional debug message with a standard header.
        /// </summary>
        /// <param name="message">
        /// The message to write to the trace log.
        /// </param>
        
        private void Trace(string message)
        {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
        }
        
        #endregion
        #region protected ‑ methods
        
        protected void Check(bool condition, string? message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "E4764-12: contingent entry CHECK.");
            }
        }
        
        #endregion
        #region public ‑ methods
        
        /// <summary>
        /// Binds a specific adapter to the contingent entry.
        /// </summary>
        /// <param name="adapter">
        /// The network adapter to bind to the contingent entry.
        /// </param>
        /// <remarks>
        /// Use this method to bind a specific adapter instance to the contingent entry.
        /// Typically you would allow the system to create and manage the adapter on
        /// your behalf, but there are situations where the specific adapter must be
        /// used.
        /// </remarks>
        /// <exception cref="InvalidOperationException">
        /// Occurs when the adapter instance was already created internally.
        /// </exception>
        
        public void Bind(INetworkAdapter adapter, params string[] endpoints)
        {
            // Once the adapter task exists it has already read _givenadapter and the endpoints, so
            // binding after that would have no effect.
            if (_adapter.IsValueCreated)
            {
                throw new InvalidOperationException("E4776-15: adapter was already created.");
            }
            _givenadapter = adapter;
            // Duplicate endpoints are dropped by the ordered set.
            foreach (var endpoint in endpoints)
            {
                _givenendpoints.Add(endpoint);
            }
        }
        
        /// <summary>
        /// Gets a contingent access ticket.
        /// </summary>
        /// <param name="credential">
        /// The certificate that holds the client credentials.
        /// </param>
        /// <returns>
        /// The contingent access ticket.
        /// </returns>
        
        public async Task<IContingentAccessTicket> GetTicket(X509Certificate2 credential)
        {
            var username = CubeNetSecurityConverter.GetQualifiedUserName(credential);
            return await GetTicketEntry(username, credential).Ticket;
        }
        
        /// <summary>
        /// Returns a client interface for a given credential.
        /// </summary>
        /// <param name="credential">
        /// The security credential. This should be a valid user or daemon credential. Simple
        /// instrumentation credentials are not accepted by the node and will cause an error.
        /// </param>
        /// <returns>
        /// An awaitable task that returns a CUBE consensus client.
        /// </returns>
        
        public async Task<IBRIRORIOClient> GetClient(X509Certificate2 credential)
        {
            return new CubeContingentClient(await ClientNode, credential);
        }
        
        #endregion
        #region private ‑ methods
        
        /// <summary>
        /// Returns a ticket entry by identifier.
        /// </summary>
        /// <param name="username">
        /// The ticket identifier that is in fact the user name of the
        /// client.
        /// </param>
        /// <param name="cert">
        /// The certificate to associate with the new ticket entry if a new entry needs
        /// to be created.
        /// </param>
        /// <returns>
        /// The requested ticket entry.
        /// </returns>
        
        private ContingentTicketEntry GetTicketEntry(string username, X509Certificate2 cert = null)
        {
            // Returns null when no entry exists for the user name and no certificate was given.
            // Otherwise it creates the entry under the lock, so concurrent callers share one
            // instance.
            var result = null as ContingentTicketEntry;
            
            lock (_tickets)
            {
                if ((!_tickets.TryGetValue(username, out result)) && (cert != null))
                {
                    result = new ContingentTicketEntry(this, cert);
                    _tickets.Add(username, result);
                }
            }
            
            return result;
            
        }
        
        #endregion
        
        /// <summary>
        /// Returns the token entry for a given ticket and node address combination.
        /// </summary>
        /// <param name="ticket">
        /// The ticket entry to obtain the token for.
        /// </param>
        /// <param name="address">
        /// The node address to obtain the token for.
        /// </param>
        /// <returns>
        /// The instance of the token entry that is associated with the given node and
        /// ticket combination.
        /// </returns>
        /// <remarks>
        /// This method retrieves an existing entry from its internal dictionary, or creates
        /// and stores a new entry if none exists yet.
        /// </remarks>
        
        private TokenEntry GetTokenEntry(IContingentAccessTicket ticket, NetworkAddress address)
        {
            // Throws ApplicationException for a ticket without a client certificate, before any
            // token entry is created.
            Check(ticket.ClientCertificate != null);
            var username = ticket.TicketKey.ToBase32();
            var key = username + "@" + address.SAddress;
            var result = null as TokenEntry;
            lock (_tokens)
            {
                if (!_tokens.TryGetValue(key, out result))
                {
                    result = new TokenEntry(this, ticket, address);
                    _tokens.Add(key, result);
                }
            }
            return result;
        }
    }
    #endregion
}
