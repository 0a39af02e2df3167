/*
 * A one-shot handoff for a caller queued in WebSocketPoolEntry. Allocate awaits Result, and
 * TrySatisfyWaiters completes it either with a socket through Signal or with an error through
 * Fail.
 */
namespace Communication.Client.WebSocket.Pooling;

using System.Threading.Tasks;

internal class Waiter
{
	private readonly TaskCompletionSource<ClientWebSocket> _completion;

	public Task<ClientWebSocket> Result => this._completion.Task;

	public Waiter()
	{
		this._completion = new TaskCompletionSource<ClientWebSocket>();
	}

	public void Signal(ClientWebSocket result)
	{
		this._completion.SetResult(result);
	}

	public void Fail(Exception ex)
	{
		this._completion.SetException(ex);
	}
}
