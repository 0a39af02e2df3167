/*
 * Parsed header of one WebSocket frame; Limit is the payload's end offset, PayloadOffset plus
 * PayloadLength.
 */
namespace Communication.Client.WebSocket
{
	public class WebSocketFrameHeader
	{
		public bool IsFinal;
		public bool IsMasked;
		public byte[] MaskingKey;
		public WebSocketCode Code;
		public long PayloadLength;
		public int PayloadOffset;
		public long Limit { get => PayloadOffset + PayloadLength; }
	}
}
