namespace Communication.Client.WebSocket;

using Common;
using Pooling;
using MIF;

/// <summary>
/// Manages web socket intances for client usage
/// </summary>
public class WebSocketPool : IDisposable
{
	protected static void Trace(bool condition, string message, params object[] data)
	{
		if (condition) {
			Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", "WebSocketPool", message).WithData(data).Submit();
		}
	}

	protected static void Warning(bool condition, string message, params object[] data)
	{
		if (condition) {
			Common.Log.Create(Common.LogSeverity.warning).WithHeader("[{0,-30}] {1}", "WebSocketPool", message).WithData(data).Submit();
		}
	}

	/// <summary>
	/// Logs a warning before throwing, so a failed check leaves a trace even if the caller swallows
	/// the exception.
	/// </summary>
	private static void Check(bool condition, string message)
	{
		if (!condition) {
			WebSocketPool.Warning(true, "W4557-08: CHECK web-socket pool: "+message);

			throw new ApplicationException(message);
		}
	}

	/// <summary>
	/// Gets the singleton of this class.
	/// </summary>
	public static WebSocketPool Instance => _instance.Value;

	/// <summary>
	/// The validator of the server certificates for secure connections.
	/// </summary>
	public System.Net.Security.RemoteCertificateValidationCallback CertificateValidator {
		get;
		set;
	}

	/// <summary>
	/// Whether to disable the reuse of pooled web-socket connections.
	/// </summary>
	public bool DisablePooling {
		get;
		set;
	}

	private WebSocketPool()
	{
		_entries = new Dictionary<string, WebSocketPoolEntry>();
	}

	internal static bool Verbose => ClassTrace.IsTraceEnabled(typeof(WebSocketPool));

	internal static bool ShowWarnings => Verbose;

	public override string ToString()
	{
		return GetType().Name;
	}

	public void Dispose()
	{
		this.Clear();
	}

	/// <summary>
	/// Obtain a connected client endpoint for the given location.
	/// Locations are described by URIs of the form <code>scheme://host:port/path?query</code>
	/// where clients can only use http+ws (ws) and https+wss (encrypted) schemes.
	/// This returns immediately with a socket placeholder instance.
	/// The socket gets connected asynchronously and awaiting it blocks until
	/// the connection is established.
	/// The connection is returned to the pool when disposed or when it encounters an error.
	/// Occurring errors are recorded in the socket instance but can only be observed after
	/// awaiting it or waiting for the current send/recv to complete.
	/// A warning is reported in any case if an error occurs but swallowed otherwise.
	/// </summary>
	public async Task<ClientWebSocket> AllocateWebSocketClient(string location, Func<Task<string>> tokenfactory, System.Security.Cryptography.X509Certificates.X509Certificate2Collection certificates)
	{
		var parameters = new WebSocketConnectParameters{
			TokenFactory = tokenfactory,
			Certificates = certificates,
			Location = location
		};

		// The first certificate's subject becomes part of the pool key, so different client
		// identities never share connections.
		if (certificates != null && 0 < certificates.Count) {
			parameters.UserName = certificates[0].Subject;
		}

		// Entries are keyed by location, user name and access token; identical parameters always
		// reach the same entry and share its sockets.
		var entry = GetEntry(parameters);
		return await entry.Allocate();
	}

	/// <summary>
	/// Clear the pool and dispose all of its connections.
	/// </summary>
	public void Clear()
	{
		// The entries are copied and removed under the lock, but cleanup runs outside it, so
		// disposing sockets cannot block other callers of the pool.
		List<WebSocketPoolEntry> entries;

		lock (this._entries) {
			entries = this._entries.Values.ToList();
			this._entries.Clear();
		}

		foreach (var entry in entries) {
			entry.Cleanup();
		}
	}

	public IEnumerable<WebSocketClientMD> GetSocketList()
	{
		List<WebSocketClientMD> result;

		lock (this._entries) {
			result = this._entries.Values.SelectMany((e) => {
				return e.GetSocketList();
			})
			.ToList();
		}

		return result;
	}

	private WebSocketPoolEntry GetEntry(WebSocketConnectParameters p)
	{
		// A null user name or token concatenates as an empty string, so "a;;" is the key for a
		// location with neither.
		var key = p.Location + ";" + p.UserName + ";" + p.AccessToken;

		WebSocketPoolEntry result;

		// Lookup and insert happen under one lock, so two concurrent callers never create two
		// entries for one key.
		lock (_entries) {
			if (!_entries.TryGetValue(key, out result)) {
				result = new WebSocketPoolEntry(this, p);
				_entries.Add(key, result);

				Trace(Verbose, "M4556-59: WS-ENTRY "+p.Location.Quote()+" created.");
			}
		}

		return result;
	}

	private readonly Dictionary<string, WebSocketPoolEntry> _entries;

	/// <summary>
	/// Lazy creation gives one pool per process, built on first access and thread-safe by default.
	/// </summary>
	private static readonly Lazy<WebSocketPool> _instance = new Lazy<WebSocketPool>(() => {
		return new WebSocketPool();
	});

	protected bool WasDisposed {
		get;private set;
	}
}
