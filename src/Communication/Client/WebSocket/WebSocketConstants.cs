/*
 * Holds the fixed string appended to the handshake key before hashing.
 */
namespace Communication.Client.WebSocket
{
	internal class WebSocketConstants
	{
		public const string StaticUUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
	}
}
