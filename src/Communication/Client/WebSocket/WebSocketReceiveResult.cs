using System.Net.WebSockets;

namespace Communication.Client.WebSocket;

/// <summary>
/// Receive result instance returned by ReceiveAsync method.
/// </summary>
public class WebSocketReceiveResult
{
	/// <summary>
	/// Its values are set only inside this assembly and describe one received fragment.
	/// </summary>
	public WebSocketMessageType MessageType { get ; internal set; }
	public WebSocketCloseStatus CloseStatus { get ; internal set; }
	public string CloseStatusDescription { get ; internal set; }
	public int Count { get ; internal set; }
	public bool EndOfMessage { get ; internal set; }
}
