/*
 * Reads a client's WebSocket upgrade request from an HTTP context and then writes the 101
 * handshake response. ConnectExtract copies the relevant headers into a new WebSocketConnect.
 * Header problems are caught, logged as a warning and stored in Error, and IsValid is left false.
 * A caller checks IsValid, may set ProtocolSelected from ProtocolsRequested, and then passes the
 * same object to ConnectConfirm, which derives the accept value from Key. WebSocketFrameInfo only
 * carries a frame's availability, code and payload length.
 */
using Common;
using Communication.Client.WebSocket;
using Communication.Exceptions;
using System;
using System.Linq;
using System.Web;

namespace Communication.Server.HTTP.WebSockets
{
    public class WebSocketFrameInfo
    {
        public bool IsFrameAvailable;
        public WebSocketCode Code;
        public long PayloadLength;
    }

    /// <summary>
    /// Methods to deal with WebSocket from a HTTP handler, once knowing that the client wants to upgrade.
    /// </summary>
    public static class WebSocketHandlerHelper
    {
        /// <summary>
        /// Fixed GUID that the WebSocket handshake appends to the client key before hashing;
        /// clients reject the accept header unless it matches exactly.
        /// </summary>
        private const string StaticUUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new WebSocketServerException(message ?? "E4488-12: WS connection check failed.");
            }
        }

        public static WebSocketConnect ConnectExtract(this HttpContextBase context)
        {
            WebSocketConnect wsr;
            HttpRequestBase m = context.Request;
            wsr = new WebSocketConnect();

            try
            {
                // Tokens are lower-cased but not trimmed, so "keep-alive, Upgrade" gives
                // "keep-alive" and " upgrade".
                wsr.Connection = (m.Headers["Connection"] ?? "").Split(',').Select(e => e.ToLower()).ToArray();
                wsr.Upgrade = m.Headers["Upgrade"]?.ToLower();
                wsr.Version = m.Headers["Sec-WebSocket-Version"];
                string requestedProtocols = m.Headers["Sec-WebSocket-Protocol"];
                if (requestedProtocols != null)
                {
                    // Example: "chat, , superchat" gives ["chat", "superchat"].
                    wsr.ProtocolsRequested = requestedProtocols.Split(',')
                        .Select(s => s.Trim())
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToArray();
                }
                else
                {
                    wsr.ProtocolsRequested = new string[] { };
                }
                wsr.Key = m.Headers["Sec-WebSocket-Key"];

                // A failed check throws into the catch below, so IsValid stays false.
                Check(("websocket" == wsr.Upgrade), "E4488-13: WS expected upgrade.");
                // We do not check connection or version but trying to connect may have unexpected results
                Check((wsr.Key != null), "E4483-16: WS header 'Sec-WebSocket-Key' missing.");
                wsr.IsValid = true;
            }
            catch (Exception ex)
            {
                Log.CreateWarning().WithHeader("W4483-15: WS request not accepted: " + ex.Message).WithExceptionData(ex).Submit();
                wsr.Error = ex;
            }
            return wsr;
        }

        public static void ConnectConfirm(this HttpContextBase context, WebSocketConnect connect)
        {
            HttpResponseBase response;
            byte[] key;

            response = context.Response;
            // The accept value is the Base64 of the SHA-1 of the key plus the GUID, encoded as
            // UTF-8.
            key = (connect.Key + StaticUUID).ToUTF8();
            key = key.ToSHA1();

            response.Status = "101 Switching Protocols";
            response.AddHeader("Connection", "Upgrade");
            response.AddHeader("Sec-WebSocket-Accept", Convert.ToBase64String(key));
            response.AddHeader("Upgrade", "websocket");
            // The subprotocol header is sent only when the caller chose one.
            if (connect.ProtocolSelected != null)
            {
                response.AddHeader("Sec-WebSocket-Protocol", connect.ProtocolSelected);
            }
        }
    }
}
