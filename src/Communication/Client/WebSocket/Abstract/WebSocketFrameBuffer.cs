namespace Communication.Client.WebSocket.Abstract;

using Common;
using Diagnostics;

/// <summary>
/// A web socket frame buffer base class.
/// </summary>
public abstract class WebSocketFrameBuffer : IDisposable
{
	/// <summary>
	/// Gets the current stream position in the buffer.
	/// </summary>
	public long Position { get {return this.Buffer.Position; } protected set {this.Buffer.Position = value; } }

	/// <summary>
	/// Gets length of the buffer in bytes.
	/// </summary>
	public long Length => this.Buffer.Length;

	/// <summary>
	/// Create a new instance of this class.
	/// </summary>
	public WebSocketFrameBuffer()
	{
		this.Buffer = new MemoryStream();
	}

	protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolVerboseTraceFlag));

	public override string ToString()
	{
		return this.GetType().Name;
	}

	[System.Diagnostics.Conditional("DEBUG")]
	protected void Trace(string message,params object[] data)
	{
	}

	[System.Diagnostics.Conditional("DEBUG")]
	protected void Trace(bool condition, string message, params object[] data)
	{
		if (condition) {
			Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}
	}

	protected void Check(bool condition)
	{
		if (!condition) {
			// The message carries no detail about the failed condition; only the stack trace
			// locates the check.
			throw new ApplicationException("E4484-12: WS frame buffer CHECK.");
		}
	}

	/// <summary>
	/// Dispose of all iterant resources maintained by this object.
	/// </summary>
	public void Dispose()
	{
		this.Dispose(true);
	}

	/// <summary>
	/// Dispose/finalize iterant resources.
	/// </summary>
	/// <param name="disposing">If false, only clear pointers to externally owned objects.</param>
	protected virtual void Dispose(bool disposing)
	{
		this.Buffer.Dispose();
	}

	/// <summary>
	/// ReadByte returns -1 at the end of the stream, and the cast turns that into 0xFF; callers
	/// check the length before reading.
	/// </summary>
	protected byte ReadByte() => (byte)this.Buffer.ReadByte();

	protected void WriteByte(byte a) => this.Buffer.WriteByte(a);

	/// <summary>
	/// Clears content and position so the buffer can be reused for the next frame.
	/// </summary>
	protected void ResetBuffer()
	{
		this.Position = 0;
		this.Buffer.SetLength(0);
	}

	protected MemoryStream Buffer {get;}
}
