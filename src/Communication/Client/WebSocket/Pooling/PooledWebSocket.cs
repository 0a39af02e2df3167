/*
 * A socket handed out by the pool. Dispose and close go through its WebSocketPoolEntry, and the
 * base cleanup runs only when Release returns true, meaning the socket was not kept idle for
 * reuse.
 */
namespace Communication.Client.WebSocket.Pooling;


internal class PooledWebSocket : ClientWebSocket
{
	private WebSocketPoolEntry Entry {
		get;
	}

	protected sealed override System.Net.Security.RemoteCertificateValidationCallback CertificateValidator=> this.Entry.CertificateValidator ?? base.CertificateValidator;

	public PooledWebSocket(WebSocketPoolEntry entry):base(entry.Parameters)
	{
		this.Entry = entry;
	}

	protected override void Dispose(bool disposing)
	{
		if (this.Entry.Release(this,IsConnected,Error)) {
			base.Dispose(disposing);
		}
	}

	protected override void OnEnterClosed()
	{
		if (this.Entry.Release(this,false,null)) {
			base.OnEnterClosed();
		}
	}
}
