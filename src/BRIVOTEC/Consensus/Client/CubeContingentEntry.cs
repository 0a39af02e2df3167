/*
 * Holds the client state for one contingent: manifest, endpoint list, network adapter, client node
 * and simulator. Each is produced once through a Lazy task, and they build on one another: the
 * client node needs the simulator and the adapter, the adapter needs the endpoints, and the
 * endpoints need the manifest. Ticket and token requests raised by the client node are answered
 * from cached entries, one per qualified user name and one per ticket key and address, so repeated
 * requests share a single authentication. Bind and SetSimulator must be called before the adapter
 * or simulator is first produced.
 */
using Common;
using Common.Collections;
using BRIVOTEC.Consensus.Client.Events;
using BRIVOTEC.Contingent;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Sockets;
using BRIVOTEC.Security;
using DRATAVEL;
using DRATAVEL.Security;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Consensus.Client;

internal class CubeContingentEntry : IContingentEntry
{
	public Task<INetworkAdapter> Adapter => _adapter.Value;

	public Task<IContingentClientNode> ClientNode => _clientnode.Value;

	private static ContingentManifestCache CMC => ContingentManifestCache.Instance;

	public string ContingentName { get; }

	public X509Certificate2? DefaultCredential => CubeContingentManager.Instance.DefaultCredential;

	public Task<string[]?> EndPoints => _endpoints.Value;

	public CubeContingentManager Manager { get; }

	public Task<IContingentManifest?> Manifest => _manifest.Value;

	public Task<IContingentSimulator?> Simulator => _simulator.Value;

	public IContingentViewer Viewer => _viewer.Value;

	private readonly Lazy<Task<IContingentManifest?>> _manifest;

	private readonly Lazy<Task<IContingentClientNode>> _clientnode;

	private readonly Dictionary<string, ContingentTicketEntry> _tickets;

	private readonly Dictionary<string, ContingentTokenEntry> _tokens;

	private readonly Lazy<Task<INetworkAdapter>> _adapter;

	private INetworkAdapter? _givenadapter;

	private readonly OrderedSet<string> _givenendpoints;

	private readonly Lazy<Task<string[]?>> _endpoints;

	private readonly Lazy<IContingentViewer> _viewer;

	private readonly Lazy<Task<IContingentSimulator?>> _simulator;

	private object? _givensimulator;

	private readonly DisposalContext _disposal = new DisposalContext(threadsafe: true);

	public CubeContingentEntry(CubeContingentManager manager, string contingent)
	{
		Manager = manager;
		// The name is validated before any other state is set up, so an invalid name never leaves
		// a partly built entry.
		if (!ContingentManifestCache.IsValidContingentName(contingent))
		{
			throw new ArgumentException("E4776-14: contingent name invalid.");
		}
		ContingentName = contingent;
		_adapter = new Lazy<Task<INetworkAdapter>>(ValidateAdapter);
		_manifest = new Lazy<Task<IContingentManifest?>>(ValidateManifest);
		_clientnode = new Lazy<Task<IContingentClientNode>>(ValidateClientNode);
		_endpoints = new Lazy<Task<string[]?>>(ValidateEndPoints);
		_tickets = new Dictionary<string, ContingentTicketEntry>();
		_tokens = new Dictionary<string, ContingentTokenEntry>();
		_givenendpoints = new OrderedSet<string>();
		_viewer = new Lazy<IContingentViewer>(ValidateViewer);
		_simulator = new Lazy<Task<IContingentSimulator?>>(ValidateSimulator);
	}

	public override string ToString()
	{
		return $"C4744C({ContingentName})";
	}

	protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
	{
		if (condition)
		{
			Log.Create(severity)
				.WithHeader("[{0,-30}] {1}", this, message)
				.WithData(data)
				.Submit();
		}
	}

	private void Trace(string message) => Trace(condition: true, LogSeverity.debug, message);

	private void Warning(string message) => Trace(condition: true, LogSeverity.warning, message);

	/// <summary>
	/// Throws ApplicationException, using a fixed message when none is given.
	/// </summary>
	protected void Check(bool condition, string? message = null)
	{
		if (!condition)
		{
			throw new ApplicationException(message ?? "E4764-12: contingent entry CHECK.");
		}
	}


	private Task<IContingentManifest?> ValidateManifest()
	{
		return CMC.LookupContingent(ContingentName)!;
	}

	private async Task<string[]?> ValidateEndPoints()
	{
		var manifest = await Manifest;
		// Endpoints given through Bind come ahead of the manifest's endpoints in the combined set.
		string[]? result = new OrderedSet<string>(_givenendpoints.Concat(manifest!.EndPoints)).ToArray();

		// An empty list only logs a warning; the adapter is then produced with no connections.
		if (0 == (result?.Length ?? 0))
		{
			Warning("W5204-06: CUBE.UNITY client no endpoints specified.");
		}

		return result;
	}

	private async Task<INetworkAdapter> ValidateAdapter()
	{
		var adapter = _givenadapter;
		INetworkAdapter? result = adapter;
		// Without Bind, a new internet adapter is created on the manager's client network name.
		if (result == null)
		{
			Trace("M4780-01: CUBE client adapter creating ...");
			result = new InternetNetworkAdapter
			{
				NetworkName = Manager.ClientNetworkName,
			};
		}

		var epa = await EndPoints;

		// Every endpoint, including those given through Bind, is connected on the adapter, whether
		// the adapter was given or created here.
		foreach (var ep in epa!)
		{
			Trace("M4776-16: CUBE client [" + result?.ToString() + "] connect " + ep.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...");
			result!.Bind(ep, BRIVOTEC.Network.Logical.Data.BindAction.Connect);
		}

		return result!;
	}

	private async Task<IContingentClientNode> ValidateClientNode()
	{
		// The simulator is started before the adapter connects to any endpoint.
		await EnableSimulator();

		var adapter = await Adapter;
		var clientNode = new ContingentClientNode(adapter, ContingentName);
		// Handlers are attached before Start so that ticket and token requests raised during
		// startup are handled.
		clientNode.TicketEvent += OnTicketEvent;
		clientNode.TokenEvent += OnTokenEvent;
		await clientNode.Start();
		 
		Log.Highlight("M4786-02: contingent client node [{0}] started.", clientNode);

		return clientNode;
	}

	/// <summary>
	/// Runs as async void, so every error is caught here and handed to the callback. The callback
	/// is called once, with the error set if any step failed, even when a ticket was already
	/// obtained.
	/// </summary>
	private async void AcquireTicket(ContingentTicketEventArgs e)
	{
		Exception? error = null;
		IContingentAccessTicket? ticket = null;
		try
		{
			var cert = e.Security!.GetCertificate();
			ticket = await GetTicket(cert!);
			Check(ticket.ClientCertificate != null);
		}
		catch (Exception exc)
		{
			error = exc.PruneToSignificant();
			Log.CreateWarning()
				.WithHeader("W4764-13: acquire ticket error: " + error.Message)
				.WithExceptionData(error)
				.Submit();
		}

		e.CompletionCallback(ticket, error);
	}

	private IContingentViewer ValidateViewer()
	{
		throw new NotImplementedException("R5250-01: TODO: [ValidateViewer]");
	}

	private async Task<IContingentSimulator?> ValidateSimulator()
	{
		IContingentSimulator? result = null;

		var m = await Manifest;

		// A simulator given through SetSimulator takes precedence over the manifest, but it must
		// implement the simulator interface.
		if (_givensimulator != null)
		{
			if (_givensimulator is IContingentSimulator simulator)
			{
				result = simulator;
			}
			else
			{
				throw new ArgumentException("E5209-10: given simulator [" + _givensimulator + "] was not supported.");
			}
		}
		else if (m!.SimulatorConfiguration != null)
		{
			throw new NotImplementedException("E5250-01: TODO: create simulator!");
		}

		return result;
	}

	private async Task EnableSimulator()
	{
		IContingentSimulator? simulator = null;
		var enable = Manager.EnableSimulator;
		// The Simulator task is only awaited when the manager enables simulation.
		if (enable && (simulator = await Simulator) != null)
		{
			await simulator.Start();
		}
	}

	public void Dispose() => _disposal.Dispose();

	private async void OnTokenEvent(object sender, AccessTokenEventArgs args)
	{
		Exception? error = null;
		byte[]? token = null;

		var tokenentry = GetTokenEntry(args.Ticket!,args.Address!);

		// If a finished token already exists, it is set on the args synchronously, IsPending is
		// left unchanged and no callback is made. Otherwise the request is marked pending and the
		// callback later receives the token or the error.
		var tokencurrent = tokenentry.CurrentToken;

		args.Token = tokencurrent;
		if (tokencurrent == null)
		{
			args.IsPending = true;

			try
			{
				token = tokencurrent = await tokenentry.Token;
			}
			catch (Exception ex)
			{
				error = ex;
			}

			args.CompletionCallback(token, error);
		}
	}

	private void OnTicketEvent(object sender, ContingentTicketEventArgs e)
	{
		e.IsPending = true;

		// The ticket is acquired on a separate task, so the event returns at once with IsPending
		// set.
		_ = Task.Factory.StartNew(() => AcquireTicket(e));
	}


	public void Bind(INetworkAdapter adapter, params string[] endpoints)
	{
		// Once the adapter Lazy has been created, the given adapter and endpoints would no longer
		// be read, so late binding is rejected.
		if (_adapter.IsValueCreated) throw new InvalidOperationException("E4776-15: adapter was already created.");

		_givenadapter = adapter;
		foreach (var endpoint in endpoints)
		{
			_givenendpoints.Add(endpoint);
		}
	}

	public async Task<IContingentAccessTicket> GetTicket(X509Certificate2 credential)
	{
		var username = CubeNetSecurityConverter.GetQualifiedUserName(credential);
		var entry = GetTicketEntry(username: username, cert: credential);
		// With a non-null credential, GetTicketEntry always returns an entry.
		return await entry!.Ticket;
	}

	public async Task<IBRIRORIOClient> GetClient(X509Certificate2 credential)
	{
		var node = await ClientNode;
		return new CubeContingentClient(node, credential);
	}

	/// <summary>
	/// Blocks the caller until the adapter task completes.
	/// </summary>
	INetworkAdapter IContingentEntry.Adapter => Adapter.Result;

	IContingentManifest? IContingentEntry.Manifest => Manifest.Result;

	Task<IContingentManifest?> IContingentEntry.GetManifestAsync() => Manifest;

	Task<IContingentSimulator?> IContingentEntry.GetSimulatorAsync() => Simulator;

	Task<IContingentClientNode> IContingentEntry.GetNode() => ClientNode;

	void IContingentEntry.SetSimulator(object simulatorinstance)
	{
		if(_simulator.IsValueCreated)
			throw new InvalidOperationException("E5209-09: simulator instance was already created.");

		_givensimulator = simulatorinstance;
	}

	private ContingentTicketEntry? GetTicketEntry(string username, X509Certificate2? cert = null)
	{
		ContingentTicketEntry? result;
		lock (_tickets)
		{
			// A new entry is created only when a certificate is given. Without one, an unknown
			// user name yields null.
			if (!_tickets.TryGetValue(username, out result)
				&& cert != null)
			{
				result = new ContingentTicketEntry(this, cert, username);
				_tickets.Add(username, result);
				Trace(true, LogSeverity.highlight, "M5235-13: CUBE contingent client ticket entry [" + result + "] created.");
			}
		}
		return result;
	}

	private ContingentTokenEntry GetTokenEntry(IContingentAccessTicket ticket, NetworkAddress address)
	{
		Check(ticket.ClientCertificate != null);

		// The key joins the ticket key and the address, so tickets with key "ABC" at addresses "x"
		// and "y" get two separate entries, "ABC@x" and "ABC@y".
		var key = ticket.TicketKey.ToBase32() + "@" + address.SAddress;

		ContingentTokenEntry? result;
		lock (_tokens)
		{
			if (!_tokens.TryGetValue(key, out result))
			{
				result = new ContingentTokenEntry(this, ticket, address);
				_tokens.Add(key, result);
			}
		}
		return result;
	}
}
