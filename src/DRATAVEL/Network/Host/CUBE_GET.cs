namespace DRATAVEL.Network.Host;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Network.WS;
using Common;
using Communication.Exceptions;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.WebSockets;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using static Common.RuntimeAssemblyExtensions;

/// <summary>Handles HTTP 'GET' methods against CUBE API.</summary>
internal class CUBE_GET: WebTask
{
	private class Parameters
	{
		public byte[]? StreamKey;
	
		public string? FileName;

		public WebSocketConnect? Upgrade;
	}

	private readonly Lazy<Parameters> _parameters;

	private static bool _appdirwasmissing = false;

	private Parameters P => this._parameters.Value;

	/// <summary>Gets the requested path folder segments.</summary>
	protected string[]? Segments {get;}

	/// <summary>Constructs the CUBE GET task instance.</summary>
	/// <param name="cc">A <see cref="WebCallContext"/> providing environment information for the task's execution.</param>
	/// <param name="segments">An array of strings identifying the static-content location relative to install directory.</param>
	public CUBE_GET(WebCallContext cc,string[] segments): base(cc)
	{
		this.Segments = segments;
		this._parameters = new(this.ValidateParameters);
	}

	private Parameters ValidateParameters()
	{
		Parameters result = new();

		// A "d" query value takes priority over upgrade and file handling; it must decode from
		// Base32 to exactly 32 bytes.
		if (this.Request.QueryString["d"] is string d)
		{
			Check(Base32Encoding.TryGetBytes(d,out byte[] streamkey),"E4263-09: digest decoding error.");

			Check(ByteLength.SHA256Digest == streamkey.Length,"E4263-10: digest decoding error.");

			result.StreamKey = streamkey;
		}
		else
		{
			// A web socket upgrade is tried only when an Upgrade header is present; otherwise the
			// path segments name a static file.
			if (this.Request.Headers["Upgrade"] != null && WebSocketHandlerHelper.ConnectExtract(this.Context) is WebSocketConnect upgrade)
				result.Upgrade = upgrade;
				else result.FileName = this.Segments?.ToPath();
		}

		return result;
	}

	/// <summary>Starts the action of processing the HTTP GET request.</summary>
	/// <returns>
	/// <para>A <see cref="bool"/> value indicating whether the task is pending execution.</para>
	/// <para>False if the completion callback has been or will be invoked synchronously.</para>
	/// </returns>
	protected override bool OnBegin()
	{
		/* We dispatch into the asynchronous domain specific processing method.
		*/
		_ = this.Work().ContinueWith(t => this.SetComplete(t.Exception));

		return false;
	}

	private async Task Work()
	{
		if (this.P.StreamKey is byte[] streamkey)
		{
			// Status and content type are set before the copy, since response headers cannot
			// change once body bytes are written.
			this.Response.StatusCode = 200;
			this.Response.ContentType = "application/octet-stream";

			DRATAVEL.Data.GetRequest request = new();

			request.Parameters = new();
			request.Parameters.ContentKey = streamkey;

			using var source = CUBEFunctionDriver.Get(this,request);

			await source.CopyToAsync(this.Response.OutputStream);
		}
		else
		{
			if (this.P.Upgrade is WebSocketConnect upgrade)
				await this.ConnectWebService(upgrade);
			else
				await this.ProcessLocalFile(this.P.FileName);
		}
	}

	/// <summary>Performs processing to accept a connecting Web Socket handshake.</summary>
	/// <param name="connect">A <see cref="WebSocketConnect"/> value storing the network handshake.</param>
	private Task ConnectWebService(WebSocketConnect connect)
	{
		if (this.Context is not IRawSocketContext rsc)
			throw new NotSupportedException("E4488-20: CUBE web-socket not supported.");

		if (!connect.IsValid)
			throw connect.Error ?? new WebSocketServerException("E4488-15: CUBE web-socket connection failed.");

		// Any requested subprotocol is refused, since the service speaks none.
		if (connect.ProtocolsRequested.Length != 0)
			throw new NotSupportedException("R4488-18: CUBE web-socket protocols unsupported.");

		// Construct a raw service
		IRawSocketService rss = new CUBEWebSocketService(this);

		// Switch context to raw service
		rsc.SwitchToRawMode(rss,null);

		// Confirm connection
		WebSocketHandlerHelper.ConnectConfirm(this.Context,connect);

		return Task.FromResult(0);
	}

	private string TranslateLocalFile(string directory,string filename)
	{
		if (directory.StartsWith("file:"))
			if (Uri.TryCreate(directory,UriKind.Absolute,out var uri))
				directory = uri.LocalPath;
			else
				throw new ArgumentException("E4455-01: uri parsing error.");
		string root = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
		// The trailing separator keeps a sibling such as "/app2" from passing the prefix check for
		// root "/app".
		string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
		// GetFullPath resolves ".." segments, so a path that climbs out of the root fails the
		// ordinal prefix check.
		filename = Path.GetFullPath(Path.Combine(root,filename));
		if (!filename.StartsWith(prefix,StringComparison.Ordinal))
			throw new ArgumentException("E4455-02: requested file is outside the application directory.");
		return filename;
	}

	private async Task ProcessLocalFile(string? filename)
	{
		// If no filename, or directory is given, default to home 'default.html'.
		filename = string.IsNullOrWhiteSpace(filename) ? "default.html" : filename;

		string? dir = this.Dispatcher.Configuration.LocalWebApplicationDirectory;

		if (dir != null)
		{
			filename = this.TranslateLocalFile(dir,filename);

			this.Trace(this.ShowVerbose,"M4367-03: CUBE method GET file " + filename.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...");

			using FileStream fs = File.OpenRead(filename);

			this.Response.ContentType = DORLERIA.Converters.ContentTypeConverter.GetContentType(filename);

			await fs.CopyToAsync(this.Response.OutputStream);
		}
		else
		{
			this.Warning(!_appdirwasmissing,"E4367-04: CUBE application directory was not configured, using embedded resources.");

			// The static flag makes the warning show only once per process, though every request
			// still uses embedded resources.
			_appdirwasmissing = true;

			using Stream fs = this.GetType().Assembly.GetResourceStream("U4799-" + filename);

			await fs.CopyToAsync(this.Response.OutputStream);
		}
	}
}
