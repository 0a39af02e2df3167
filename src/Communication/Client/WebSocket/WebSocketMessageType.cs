/*
 * Message kinds reusing the Text, Binary and Close values of WebSocketCode.
 */
namespace Communication.Client.WebSocket
{
    public enum WebSocketMessageType
    {
        Text = 1,
        Binary = 2,
        Close = 8,
    }
}
