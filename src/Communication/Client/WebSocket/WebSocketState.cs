/*
 * Connection states numbered from 0 (None) to 6 (Aborted), with separate states for close sent and
 * close received.
 */
namespace Communication.Client.WebSocket
{
    public enum WebSocketState
    {
        None = 0,
        Connecting = 1,
        Open = 2,
        CloseSent = 3,
        CloseReceived = 4,
        Closed = 5,
        Aborted = 6,
    }
}
