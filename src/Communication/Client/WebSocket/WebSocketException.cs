/*
 * Exception type for WebSocket client failures; WasGraceful is set where the stream ended
 * normally, as when a read returned zero bytes.
 */
using System;

namespace Communication.Client.WebSocket
{
	public class WebSocketException:Exception
	{
		public bool WasGraceful { get; }

		public WebSocketException(string message, Exception inner = null):base(message, inner)
		{
		}

		public WebSocketException(bool graceful, string message, Exception inner = null):base(message, inner)
		{
			WasGraceful = graceful;
		}
	}
}
