/*
 * Builds outgoing web-socket frames. Payload bytes are appended after a 20-byte reserved prefix.
 * PrepareToSend writes the header right-aligned into that prefix and, when acting as a client,
 * masks the payload with a random key. It then returns header plus payload as one segment and
 * empties the buffer.
 */
using System.Security.Cryptography;

namespace Communication.Client.WebSocket;

using Abstract;

public class WebSocketWriteFrameBuffer : WebSocketFrameBuffer
{
	/// <summary>
	/// The largest header is 2 + 8 length bytes + 4 mask bytes = 14, so 20 always leaves room.
	/// </summary>
	private const int Reserve = 20;

	public bool IsClient {
		get;
	}

	protected RandomNumberGenerator RNG {get;}

	public WebSocketWriteFrameBuffer(bool isclient)
	{
		this.IsClient = isclient;
		this.RNG = RandomNumberGenerator.Create();
	}

	public void Write(byte[] buffer, int offset, int count)
	{
		this.PrepareBuffer();
		this.Buffer.Position = this.Buffer.Length;
		this.Buffer.Write(buffer,offset,count);
	}

	public void Write(byte[] buffer)
	{
		if (buffer !=null) {
			this.Write(buffer,0,buffer.Length);
		}
	}

	public ArraySegment<byte> PrepareToSend(WebSocketCode code, bool final = true)
	{
		ArraySegment<byte> result;
		byte[] maskingKey = null;

		this.PrepareBuffer();

		var frame = new WebSocketFrameHeader();
		frame.Code = code;

		var avail = this.Buffer.Length - WebSocketWriteFrameBuffer.Reserve;
		int lenlen;
		byte b;

		// Example: 300 payload bytes take code 126 plus a 2-byte length; a client header is then
		// 2+2+4 = 8 bytes, written starting at offset 12.
		if (avail < 126) {
			lenlen = 0;
			b = (byte)avail;
		} else if (avail < 65536) {
			lenlen = 2;
			b = 126;
		} else {
			lenlen = 8;
			b = 127;
		}

		var headerlength = 2 + lenlen + (this.IsClient ? 4 : 0);

		this.Position = (WebSocketWriteFrameBuffer.Reserve-headerlength);

		// A frame that does not end its message goes without the final bit.
		this.WriteByte((byte) ((final ? 0x80 : 0) | (int)frame.Code));

		if (this.IsClient) {
			this.WriteByte((byte) (0x80 | b));
			maskingKey = new byte[4];
			this.RNG.GetBytes(maskingKey);
		} else {
			this.WriteByte(b);
		}

		if (0 < lenlen) {
			this.EncodeLength(avail, lenlen);
		}

		if (maskingKey != null) {
			this.Buffer.Write(maskingKey);
		}

		// ToArray copies the stream contents, so masking below changes only the returned array.
		result = new ArraySegment<byte>(this.Buffer.ToArray(), WebSocketWriteFrameBuffer.Reserve-headerlength, (int)(headerlength+avail));

		if (maskingKey != null) {
			var start = result.Offset + headerlength;
			long x = 0;
			long y = avail;
			byte[] array = result.Array;

			while (x < y) {
				array[start] ^= maskingKey[x & 0x0003];
				x++;
				start++;
			}
		}

		this.ResetBuffer();
		return result;
	}

	private void PrepareBuffer()
	{
		if (this.Buffer.Length < WebSocketWriteFrameBuffer.Reserve) {
			this.Buffer.SetLength(WebSocketWriteFrameBuffer.Reserve);
		}
	}

	private void EncodeLength(long payloadlength, int lengthbytes)
	{
		byte[] field = new byte[lengthbytes];
		int p = lengthbytes;

		// Big-endian, filled from the last byte backwards; 300 yields 0x01 0x2C, and any remaining
		// high bytes stay zero.
		while (0 < payloadlength) {
			field[--p] = (byte)(payloadlength & 0x00ff);
			payloadlength >>= 8;
		}

		this.Buffer.Write(field);
	}
}
