/*
 * Holds what was read from a WebSocket upgrade request: parsed headers, a validity flag, the
 * chosen subprotocol and any parse error.
 */
using System;

namespace Communication.Server.HTTP.WebSockets
{
    public class WebSocketConnect  // WebSocket Connect State
    {
        public bool IsValid;

        public string[] Connection;
        public string Upgrade;
        public string Version;
        public string[] ProtocolsRequested;
        public string ProtocolSelected;
        public string Key;
        public Exception Error;
    }
}
