namespace Communication.Client.WebSocket;
using Abstract;

/// <summary>
/// A frame parser buffering web socket stream data received un-aligned to frame borders.
/// </summary>
public class WebSocketReadFrameBuffer : WebSocketFrameBuffer
{
	/// <summary>
	/// Gets a flag whether the current frame is complete in this buffer.
	/// Note that only complete frames can be parsed.
	/// </summary>
	public bool IsFrameComplete => this.GetIsFrameComplete();

	/// <summary>
	/// Gets a flag whether the current frame is complete in this buffer and
	/// all its content has been read.
	/// </summary>
	public bool IsAtEof => this.GetIsAtEof();

	/// <summary>
	/// Gets the current frame. Null if there is no valid frame in this buffer.
	/// Note that valid frames can only be parsed in complete frames.
	/// </summary>
	public WebSocketFrameHeader CurrentFrame => this._currentframe.Value;

	/// <summary>
	/// Create a new instance of this class.
	/// </summary>
	public WebSocketReadFrameBuffer()
	{
		// This is needed in the constructor because _currentframe starts null, and
		// InvalidateCurrentFrame treats null as "create".
		this.InvalidateCurrentFrame();
	}

	/// <summary>
	/// Write data to this buffer.
	/// </summary>
	/// <param name="buffer">Data to be written.</param>
	/// <param name="offset">Starting offset in buffer to the data to be written.</param>
	/// <param name="count">Number of bytes to be written.</param>
	public void Write(byte[] buffer, int offset, int count)
	{
		// Appending moves the stream to the end; the saved read position is restored so reads
		// continue where they were.
		var save = this.Position;

		try {
			if (0 < count) {
				this.Position = this.Length;
				this.Buffer.Write(buffer, offset, count);

				// A header that failed to parse earlier (null) is parsed again once more bytes
				// arrive; a header that parsed successfully is kept.
				if (this._currentframe.IsValueCreated && this._currentframe.Value == null) {
					this.InvalidateCurrentFrame();
				}
			}
		} finally {
			this.Position = save;
		}
	}

	/// <summary>
	/// Read data from the current frame or, if at EOF, return zero bytes.
	/// </summary>
	/// <param name="buffer">Target buffer to receive the data.</param>
	/// <param name="offset">Offset of position to write data to in buffer.</param>
	/// <param name="count">Number of bytes to be written to buffer.</param>
	/// <returns>Number of bytes written to buffer.</returns>
	public int Read(byte[] buffer, int offset, int count)
	{
		int result;
		WebSocketFrameHeader frame = this.CurrentFrame;

		if (frame != null) {
			// Reading requires the whole frame to be buffered, up to frame.Limit.
			this.Check(frame.Limit <= this.Length);

			// This limits the count to the rest of the payload. For example, offset 6, length 10
			// and position 8 leave at most 8 bytes.
			count = (int) Math.Min(frame.PayloadOffset+frame.PayloadLength - this.Position, count);
			// The payload-relative index selects the mask byte, so masking stays correct across
			// partial reads.
			long datastart = this.Position - frame.PayloadOffset;

			result = this.Buffer.Read(buffer,offset,count);

			this.Check(result == count);

			if (frame.IsMasked) {
				long y = datastart + result;

				for (long x = datastart ; x < y ; x++) {
					// The mask key repeats every 4 payload bytes (index & 3), as the web-socket
					// framing rules require.
					buffer[offset-datastart+x] ^= frame.MaskingKey[x & 0x0003];
				}
			}
		} else {
			result = 0;
		}

		return result;
	}

	/// <summary>
	/// Read the content of the total frame.
	/// </summary>
	/// <returns>Byte[]</returns>
	public byte[] ReadContent()
	{
		byte[] result;

		if (this.CurrentFrame != null) {
			this.Check(this.Position <= this.CurrentFrame.Limit && this.CurrentFrame.Limit <= this.Length);

			// This is everything from the current position to the frame end, so a partly read
			// frame returns only its remainder.
			var count = (int)(this.CurrentFrame.Limit-this.Position);

			result = new byte[count];

			this.Read(result,0,count);
		} else {
			result = new byte[0];
		}

		return result;
	}

	/// <summary>
	/// Removes the current frame and any following bytes from this buffer.
	/// </summary>
	public void ClearFrame()
	{
		byte[] buf;
		long pos = 0;

		if (this.CurrentFrame != null) {
			// A frame can only be cleared after its payload is fully read, so the position must
			// equal Limit.
			this.Check(this.CurrentFrame.Limit == this.Position);
			this.Check(this.CurrentFrame.Limit <= this.Length);

			if (this.Position < this.Length) {
				pos = this.Length-this.Position;
				buf = Buffer.GetBuffer();

				// Bytes after the frame belong to the next frame; they are moved to the front so
				// the next parse starts at offset 0.
				Array.Copy(buf,this.Position,buf,0,pos);

				this.Buffer.SetLength(pos);
			} else {
				pos = 0;
			}

			this.Position = 0;

			this.Buffer.SetLength(pos);
		}

		this.InvalidateCurrentFrame();
	}

	/// <summary>
	/// Discards the parsed current frame, so that the header is parsed again
	/// from the buffer contents on the next access.
	/// </summary>
	private void InvalidateCurrentFrame()
	{
		// A header that has not been evaluated yet is reused, so repeated invalidation does not
		// allocate a new Lazy.
		if (this._currentframe?.IsValueCreated ?? true) {
			this._currentframe = new Lazy<WebSocketFrameHeader>(this.TryParseHeader);
		}
	}

	/// <summary>
	/// Parses the frame header from the buffer contents if possible.
	/// The validity of position, length or payloadlength is not yet checked.
	/// Returns null if the header is incomplete.
	/// </summary>
	private WebSocketFrameHeader TryParseHeader()
	{
		WebSocketFrameHeader result = null;

		// Parsing is retried from offset 0 on each attempt; with fewer than 2 bytes there is no
		// header yet.
		if (2 <= this.Length) {
			this.Position = 0;

			var b0 = this.ReadByte();
			var b1 = this.ReadByte();

			var frame = new WebSocketFrameHeader();

			frame.IsFinal = (b0 & 0x80) != 0;
			frame.Code = (WebSocketCode) (b0 & 0xf);

			frame.IsMasked = (b1 & 0x80) != 0;
			frame.PayloadOffset = 2;

			var l0 = (byte)(b1 & 0x7f);
			byte nlenbytes;

			switch (l0)  {
				// A length code of 126 means a 16-bit length follows, and 127 means a 64-bit
				// length, both big-endian.
				case 0x7e:
					frame.PayloadOffset += 2;
					nlenbytes = 2;
					break;

				case 0x7f:
					frame.PayloadOffset += 8;
					nlenbytes = 8;
					break;

				default:
					frame.PayloadLength = l0;
					nlenbytes = 0;
					break;
			}

			bool complete = true;

			if (0 < nlenbytes) {
				if (this.Length < this.Position + nlenbytes) {
					complete = false;
				} else {
					frame.PayloadLength = this.DecodeLength(nlenbytes);
				}
			}

			if (complete && frame.IsMasked) {
				if (this.Length < this.Position + 4) {
					complete = false;
				} else {
					frame.PayloadOffset += 4;
					frame.MaskingKey = this.DecodeMaskingKey();
				}
			}

			if (complete) {
				// A 64-bit length with the top bit set decodes as negative and fails here, as does
				// any length that would overflow Limit.
				this.Check(0 <= frame.PayloadLength && frame.PayloadLength <= long.MaxValue - frame.PayloadOffset);
				result = frame;
			}
		}

		if (result == null) {
			// An incomplete header leaves the position at 0, so later reads do not start inside a
			// partial header.
			this.Position = 0;
		}

		return result;
	}

	private byte[] DecodeMaskingKey()
	{
		var result = new byte[4];

		for (int i = 0 ; i < 4 ; i++) {
			result[i] = this.ReadByte();
		}

		return result;
	}

	private long DecodeLength(int nbytes)
	{
		long result = 0;

		// This decodes big-endian. For example, bytes 01 00 give 256.
		while (0 < nbytes--) {
			result <<= 8;
			result |= this.ReadByte();
		}

		return result;
	}

	private bool GetIsFrameComplete()
	{
		return this.CurrentFrame is WebSocketFrameHeader f ? (f.Limit <= this.Length) : false;
	}

	private bool GetIsAtEof()
	{
		bool result = false;
		var f = this.CurrentFrame;

		if (f != null) {
			result = this.Position == f.Limit;
		}

		return result;
	}

	private Lazy<WebSocketFrameHeader> _currentframe;
}
