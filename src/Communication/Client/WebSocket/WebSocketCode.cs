/*
 * WebSocket frame opcodes; values 3 to 7 have no member here.
 */
namespace Communication.Client.WebSocket
{
    public enum WebSocketCode
    {
        Continuation = 0,
        Text = 1,
        Binary = 2,
        Close = 8,
        Ping = 9,
        Pong = 10,
    }
}
