/*
 * Keeps the sockets for one set of connection parameters in three sets: pending while connecting,
 * busy while handed out, and idle for reuse. A FIFO of waiting callers sits beside them. Allocate
 * takes an idle socket, otherwise starts a new one while the total is under the limit, otherwise
 * queues a Waiter. PooledWebSocket calls Release on dispose or close, which parks the socket as
 * idle or drops it, and TrySatisfyWaiters then serves queued callers with the freed capacity. Set
 * changes happen under _syncroot, while connecting, awaiting and disposing happen outside it.
 */
namespace Communication.Client.WebSocket.Pooling;

using Common;
using MIF;

internal class WebSocketPoolEntry
{
	public WebSocketConnectParameters Parameters { get ; }

	/// <summary>
	/// The limit is compared with NumberOfSockets, which counts pending, busy and idle together;
	/// with one busy and one pending socket, a third Allocate queues a waiter.
	/// </summary>
	public int MaximumNumberOfSockets => 2;

	public int NumberOfActiveSockets => this._pendingsockets.Count + this._busysockets.Count;

	public int NumberOfIdleSockets => this._idlesockets.Count;

	public int NumberOfSockets => this.NumberOfActiveSockets + this.NumberOfIdleSockets;

	/// <summary>
	/// The parameters' own validator takes precedence over the pool-wide one.
	/// </summary>
	public System.Net.Security.RemoteCertificateValidationCallback CertificateValidator => this.Parameters.CertificateValidator ?? this.Pool.CertificateValidator;

	public WebSocketPool Pool {
		get;
	}

	public WebSocketPoolEntry(WebSocketPool pool,WebSocketConnectParameters parameters)
	{
		// The shared counter gives each entry a distinct id for ToString.
		this._id = System.Threading.Interlocked.Increment(ref WebSocketPoolEntry._seed);

		this.Pool = pool;
		this.Parameters = parameters;

		this._idlesockets = new HashSet<ClientWebSocket>();
		this._pendingsockets = new HashSet<ClientWebSocket>();
		this._busysockets = new HashSet<ClientWebSocket>();
		this._waiters = new Queue<Pooling.Waiter>();
	}

	private bool Verbose => WebSocketPool.Verbose;
	public override string ToString()
	{
		return "WebSocketPoolEntry("+this._id+")";
	}

	[System.Diagnostics.Conditional("DEBUG")]
	private void Trace(bool condition, string message, params object[] data)
	{
		if (condition) {
			Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}
	}

	private void Warning(bool condition, string message, params object[] data)
	{
		if (condition) {
			Common.Log.CreateWarning().WithHeader("[{0,-30}] {1}",this,message).WithData(data).Submit();
		}
	}

	private void TraceStatus(string tag)
	{
	}

	public async Task<ClientWebSocket> Connect(PooledWebSocket result)
	{
		try {
			await result.ConnectAsync();
		} catch (Exception e) {
			// Dispose goes through Release, which finds the socket in neither busy nor idle and
			// drops it from pending before the error is rethrown.
			result.Dispose();
			throw e.PreserveStackTrace();
		}

		lock (this._syncroot) {
			this._pendingsockets.Remove(result);
			this._busysockets.Add(result);
		}

		return result;
	}

	public async Task<ClientWebSocket> Allocate()
	{
		Func<Task<ClientWebSocket>> foundresult;

		// Only the choice is made under the lock; the delegate connects or waits after the lock is
		// released, since await is not allowed inside a lock.
		lock (this._syncroot) {
			if (0 < this._idlesockets.Count) {
				var idlesocket = this.GetFirstIdleSocket();
				foundresult = () => {
					return Task.FromResult<ClientWebSocket>(idlesocket);
				};
			} else if (this.NumberOfSockets < this.MaximumNumberOfSockets) {
				var newsocket = new PooledWebSocket(this);
				this._pendingsockets.Add(newsocket);

				foundresult = () => this.Connect(newsocket);
			} else {
				foundresult = this.EnqueueWaiter();
			}

			this.TraceStatus("Allocate");
		}

		ClientWebSocket result;

		try {
			result = await foundresult();

			lock (this._syncroot) {
				// Idle and waiter results may not be in the busy set yet; adding again after
				// Connect has no effect in a HashSet.
				this._busysockets.Add(result);
			}

		} catch (Exception ex) {
			// Any failure, including a queued waiter failing, is wrapped in a WebSocketException
			// naming the location and the user when one is known.
			string message = "E4557-09: web-socket connection to " + this.Parameters.Location.Quote() + (this.Parameters.UserName == null ?
							 null : " as " + this.Parameters.UserName.Quote()) + $" failed [{ex.GetType().Name}]:";
			Warning(WebSocketPool.ShowWarnings,message+" "+ex.Message, ex);

			throw new WebSocketException(message, ex);
		}

		return result;
	}

	internal bool Release(PooledWebSocket socket,bool reuse,Exception error)
	{
		bool result = true;
		Common.DisposalContext disposals = null;

		// A socket is kept for reuse only when it is still connected, has no error and pooling is
		// enabled.
		reuse = reuse && error == null && !this.Pool.DisablePooling;

		lock (this._syncroot) {
			// An error on one socket also discards every idle socket of this entry; they are
			// disposed only after the lock is left.
			if (error != null) {
				Warning(this.Verbose, "W4737-06: WS-ENTRY error, dispose idle sockets ...");

				disposals = new Common.DisposalContext(true);
				disposals.AddDisposal(this._idlesockets);
				this._idlesockets.Clear();
				this._busysockets.Remove(socket);
				this._pendingsockets.Remove(socket);
			} else if (this._busysockets.Remove(socket)) {
				// This is a socket currently in use.
				if (reuse) {
					this._idlesockets.Add(socket);
					// False tells PooledWebSocket to skip its base dispose or close, keeping the
					// connection open in the idle set.
					result = false;
				}
			} else if (!this._idlesockets.Remove(socket)) {
				// If socket wasn't close()ed or disposed, then the connection broke before connecting, finish cleanup.
				this._pendingsockets.Remove(socket);
			}

			this.TraceStatus("Release");
		} // lock

		disposals?.Dispose();
		// Runs after the lock because a removed or parked socket may let queued callers proceed.
		this.TrySatisfyWaiters();

		return result;
	}

	internal void Cleanup()
	{
		IEnumerable<ClientWebSocket> disposals;

		lock (this._syncroot) {
			// Snapshot taken first because disposing each socket calls Release, which modifies
			// these sets.
			disposals = ( this._pendingsockets
						 .Concat(this._idlesockets )
						 .Concat(this._busysockets)
						 ).ToList();
		}

		foreach (var cso in disposals) {
			cso.Dispose();
		}
	}

	internal IEnumerable<WebSocketClientMD> GetSocketList()
	{
		List<WebSocketClientMD> result = new List<WebSocketClientMD>();

		lock (this._syncroot) {
			result.AddRange(this._idlesockets.Select((s) => this.ConvertToMD(s,"idle")));
			result.AddRange(this._pendingsockets.Select((s) => this.ConvertToMD(s,"pending")));
			result.AddRange(this._busysockets.Select((s) => this.ConvertToMD(s,"busy")));
		}

		return result;
	}

	private WebSocketClientMD ConvertToMD(ClientWebSocket socket,string disposition)
	{
		return new WebSocketClientMD() {
			Location = this.Parameters.Location,
			Disposition = disposition
		};
	}

	private ClientWebSocket GetFirstIdleSocket()
	{
		// HashSet order is not defined, so this takes an arbitrary idle socket.
		var result = this._idlesockets.First();
		this._idlesockets.Remove(result);
		return result;
	}

	private Func<Task<ClientWebSocket>> EnqueueWaiter()
	{
		var waiter = new Pooling.Waiter();
		this._waiters.Enqueue(waiter);

		TraceStatus("EnqueueWaiter");

		// The caller awaits this task outside the lock until TrySatisfyWaiters completes it.
		return () => waiter.Result;
	}

	private async void TrySatisfyWaiters()
	{
		while (true) {
			Func<Task<ClientWebSocket>> foundresult = null;
			Waiter satisfy;

			lock (this._syncroot) {
				if (0 < this._waiters.Count) {
					// A waiter is served only when an idle socket exists or a new one fits under
					// the limit; otherwise the loop stops and waiters remain queued for a later
					// Release.
					if (this.NumberOfSockets < this.MaximumNumberOfSockets || 0 < this._idlesockets.Count) {
						satisfy = this._waiters.Dequeue();

						if (0 < this._idlesockets.Count) {
							var idlesocket = this.GetFirstIdleSocket();

							foundresult = () => {

								return Task.FromResult<ClientWebSocket>(idlesocket);
							};
						} else {
							var newsocket = new PooledWebSocket(this);
							this._pendingsockets.Add(newsocket);

							foundresult = () => this.Connect(newsocket);
						}
					} else {
						break;
					}
				} else {
					break;
				}
			}

			this.TraceStatus("TrySatisfyWaiters");
			try {
				// Waiters are served one per loop pass; a connect failure goes to that waiter
				// only, and the loop carries on with the next one.
				ClientWebSocket result = await foundresult();
				satisfy.Signal(result);
			} catch (Exception ex) {
				ex = Common.ExceptionExtensions.PruneToSignificant(ex);
				Warning(true, "W4918-17: WS connection failed: "+ex.Message, ex);
				satisfy?.Fail(ex);
			}
		}
	}

	private readonly object _syncroot = new object();
	private HashSet<ClientWebSocket> _pendingsockets;
	private HashSet<ClientWebSocket> _busysockets;

	private HashSet<ClientWebSocket> _idlesockets;
	private Queue<Waiter> _waiters;

	private int _id;
	private static int _seed;
}
