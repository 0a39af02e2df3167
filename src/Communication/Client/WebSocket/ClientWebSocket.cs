/*
 * Implements the client side of a WebSocket connection over a TcpClient, wrapped in TLS for https
 * and wss locations. ConnectAsync opens the socket, negotiates TLS where needed, sends an HTTP
 * upgrade request and checks the Sec-WebSocket-Accept reply, then enters Open, which starts a
 * recurring pong timer and flushes any frames already queued. Outgoing frames pass through a
 * locked queue drained by one flush loop at a time, and each frame's Delivered task completes once
 * its bytes are written. Incoming bytes collect in ReadBuffer, and ReceiveAsync answers pings and
 * skips other control frames before copying data payloads out. Entering Closed, from Dispose, a
 * received close, a receive error or a lost socket, fails every queued frame and releases the
 * stream, socket, buffers and timer.
 */
using Common;
using Common.Statistics;
using Communication.Diagnostics;
using Communication.Monitoring;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

namespace Communication.Client.WebSocket
{
	/// <summary>
	/// Connection settings read by ClientWebSocket: Location is parsed as the URI whose scheme
	/// picks plain or TLS transport, AccessToken is sent as a bearer token and takes priority over
	/// TokenFactory, and Certificates are offered as client certificates with the first one
	/// selected.
	/// </summary>
	public class WebSocketConnectParameters
	{
		public string Location;
		public string UserName;
		public string AccessToken;
		/// <summary>
		/// Called during the upgrade only when AccessToken is null, certificates are configured and
		/// the TLS handshake did not end mutually authenticated.
		/// </summary>
		public Func<Task<string>> TokenFactory;
		public X509Certificate2Collection Certificates;
		/// <summary>
		/// Takes precedence over the overridable CertificateValidator property when the server
		/// certificate is validated.
		/// </summary>
		public RemoteCertificateValidationCallback CertificateValidator;
	}

	public class ClientWebSocket:IDisposable
	{
		/// <summary>
		/// Drawn from a static counter shared by all instances, so the first instance gets 1 and
		/// ToString shows it as, for example, ClientWebSocket(1).
		/// </summary>
		public int ID { get; }
		public string AccessToken { get => Parameters.AccessToken; }
		public WebSocketConnectParameters Parameters { get;  }
		public WebSocketState State { get; private set; }
		public bool IsConnected { get => (WebSocketState.Open == State); }

		/// <summary>
		/// Fallback validator for subclasses; the base returns null, so unless Parameters supplies
		/// one, SslStream applies its default validation.
		/// </summary>
		protected virtual RemoteCertificateValidationCallback CertificateValidator => null;
		protected TcpClient Client { get; private set; }
		protected Stream IO { get; private set; }
		/// <summary>
		/// False when Certificates is null or empty.
		/// </summary>
		protected bool HasCertificates { get => (0 < (Parameters.Certificates?.Count ?? 0)); }
		/// <summary>
		/// Set by SelectClientCertificate during the TLS handshake and reset on entering
		/// Connecting; ConnectAsync uses it to warn when a certificate was offered but the client
		/// was not authenticated.
		/// </summary>
		protected X509Certificate2 SelectedClientCertificate { get; private set; }
		protected bool IsClientAuthenticated { get; private set; }
		/// <summary>
		/// Holds the last send or receive failure; OnEnterClosed uses it to log the connection as
		/// failed rather than closed.
		/// </summary>
		protected Exception Error { get; private set; }
		protected bool WasDisposed { get; private set; }
		/// <summary>
		/// Parsed from Parameters.Location on first access; ConnectAsync parses its own copy
		/// independently.
		/// </summary>
		protected Uri URI { get => _uri.Value; }

		/// <summary>
		/// Frames waiting to be written; locking the queue itself also guards _flushing.
		/// </summary>
		private readonly Queue<Frame> _sendqueue;
		/// <summary>
		/// True while a flush loop owns the stream; SendDequeue clears it in the same lock in which
		/// it finds nothing to send.
		/// </summary>
		private bool _flushing;
		/// <summary>
		/// True when the last tracked frame written did not end its message, so the next one goes
		/// out as a continuation.
		/// </summary>
		private bool _continuing;
		private readonly Lazy<Uri> _uri;
		private WebSocketWriteFrameBuffer WriteBuffer { get; }
		private WebSocketReadFrameBuffer ReadBuffer { get; }
		/// <summary>
		/// Base64 of 16 random bytes (24 characters), made once per instance and reused by every
		/// upgrade attempt, so CheckSecAccept always hashes the key that was actually sent.
		/// </summary>
		private string SecKey { get; }
		private static int _idseed;
		/// <summary>
		/// Shared by all instances; timeouts are keyed by the instance, which lets Cleanup cancel
		/// just this connection's pong timer.
		/// </summary>
		private static TimerScheduler Timers = new TimerScheduler();

		public ClientWebSocket(WebSocketConnectParameters parameters)
		{
			ID = Interlocked.Increment(ref _idseed);
			Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));

			WriteBuffer = new WebSocketWriteFrameBuffer(true);
			ReadBuffer = new WebSocketReadFrameBuffer();
			var bytes = new byte[16]; // not to be confused by ReadByte buffer!
			RandomNumberGenerator.Create().GetBytes(bytes);
			SecKey = Convert.ToBase64String(bytes);

			_sendqueue = new Queue<Frame>();
			_uri = new Lazy<Uri>(() => new Uri(Parameters.Location));
		}

		/// <summary>
		/// Trace flags are checked on every access, so a change to a flag takes effect on the next
		/// log call.
		/// </summary>
		protected bool ShowIO { get => ClassTrace.IsTraceEnabled(typeof(WebSocketClientIOTraceFlag)); }
		protected bool ShowLowIO { get => ClassTrace.IsTraceEnabled(typeof(WebSocketClientLowIOTraceFlag)); }
		protected bool ShowSetup { get => ClassTrace.IsTraceEnabled(typeof(WebSocketClientSetupTraceFlag)); }
		protected bool ShowErrors { get => (ShowIO || ClassTrace.IsTraceEnabled(typeof(WebSocketClientSetupTraceFlag))); }
		protected bool ShowSummary { get => ShowSetup; }

		public override string ToString()
		{
			return GetType().Name + "(" + ID.ToString() + ")";
		}

		/// <summary>
		/// Conditional on DEBUG: in other builds every call to these Trace overloads is removed,
		/// including the evaluation of its arguments.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		protected void Trace(bool condition, string message, params object[] data) 
		{
		}

		[System.Diagnostics.Conditional("DEBUG")]
		protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition)
				Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		/// <summary>
		/// Unlike Trace, this is always compiled in and logs only when condition is true.
		/// </summary>
		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
				Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		#region Init/Cleanup

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Routes disposal through the Closed state so that Cleanup runs through OnEnterClosed; an
		/// instance already Closed is left unchanged.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (WasDisposed)
				return;

			if (WebSocketState.Closed != State)
				SetState(WebSocketState.Closed);
		}

		/// <summary>
		/// Stops this instance's pong timer, then releases the stream (the TLS wrapper when TLS is
		/// used), the socket and both frame buffers.
		/// </summary>
		protected virtual void Cleanup()
		{
			Timers.CancelTimeout(this);

			IO?.Dispose();
			Client?.Dispose();
			ReadBuffer.Dispose();
			WriteBuffer.Dispose();
		}

		#endregion

		#region State

		/// <summary>
		/// Returns early when the state does not change, so entry actions such as failing pending
		/// frames and Cleanup run once for each transition.
		/// </summary>
		private void SetState(WebSocketState snew)
		{
			if (State == snew)
				return;

			State = snew;

			switch (snew)
			{
				// Clears certificate results left over from an earlier connection attempt.
				case WebSocketState.Connecting:
					SelectedClientCertificate = null;
					IsClientAuthenticated = false;
					break;
				case WebSocketState.Open:
					OnEnterOpen();
					// Frames enqueued while Connecting stay queued, because SendDequeue only
					// dequeues in Open; this starts a flush for them.
					SendResume();
					break;
				case WebSocketState.Closed:
					// Pending frames are dropped; their Delivered tasks are failed.
					SendFailPending();
					OnEnterClosed();
					break;
				default:
					break;
			}
		}

		private void OnEnterOpen()
		{
			if (ShowSummary)
				Log.Create(LogSeverity.success).WithHeader("M4737-08: web-socket connection #" + ID + " to " + (URI.Host + ":" + URI.Port).Quote() + " established.").Submit();
		}

		/// <summary>
		/// An override that does not call the base skips Cleanup on close.
		/// </summary>
		protected virtual void OnEnterClosed()
		{
			if (ShowSummary)
				Log.Create((null != Error) ? LogSeverity.warning : LogSeverity.debug).WithHeader("M4737-09: web-socket connection #" + ID + " to " + (URI.Host + ":" + URI.Port).Quote() + " " + ((null != Error) ? "failed" : "closed") + ".").Submit();

			Cleanup();
		}

		#endregion

		#region Connect

		/// <summary>
		/// Runs a TCP connect limited to 7 seconds, then TLS if the scheme needs it, then the HTTP
		/// upgrade, and sets State to Open only after the upgrade. Any failure is reported to
		/// CommunicationMonitor, logged only when that report changes the endpoint's failed state,
		/// and rethrown.
		/// </summary>
		public async Task ConnectAsync()
		{
			TcpClient client = null;
			SslStream ssl = null;
			Stream io = null;

			// Connecting lets WriteIO pass CheckConnected while the handshake is being written.
			SetState(WebSocketState.Connecting);

			var perfe = new PerformanceEvent("Communication.Client.WebSocket.Connect");

			try
			{
				// tcp

				var uri = new Uri(Parameters.Location);

				client = new TcpClient();
				client.NoDelay = true;
				client.SendTimeout = 5 * 1000;
				client.ReceiveTimeout = 10 * 1000;

				// Races the connect against a 7-second delay; if the delay finishes first, a
				// TimeoutException is thrown and the finally block disposes the client that is
				// still connecting.
				var cnx = client.ConnectAsync(uri.Host, uri.Port);
				var cto = Task.Delay(TimeSpan.FromSeconds(7));
				await Task.WhenAny(cnx, cto);

				if (cnx.IsCompleted)
				{
					// A completed connect may still have faulted; its Exception is then non-null
					// and becomes the inner exception.
					Exception ex = cnx.Exception;

					if (null != ex)
					{
						ex = ex.PruneToSignificant();
						throw new WebSocketException("E4641-01: web-socket connection failed:", ex);
					}
				}
				else
				{
					throw new System.TimeoutException("E4639-05: web-socket connect timeout.");
				}

				io = client.GetStream();

				switch (uri.Scheme)
				{
					case "https":
					case "wss":

						// tls

						ssl = new SslStream(io, false, Parameters.CertificateValidator ?? CertificateValidator, SelectClientCertificate);
						X509Certificate2Collection list = null;

						if (HasCertificates)
							list = new X509Certificate2Collection(Parameters.Certificates);

						// The host name is the name the server certificate is checked against;
						// SslStream calls SelectClientCertificate from inside this handshake.
						await ssl.AuthenticateAsClientAsync(uri.Host, list, false);
						IsClientAuthenticated = ssl.IsMutuallyAuthenticated;

						if (!IsClientAuthenticated && (null != SelectedClientCertificate))
							Warning(true, "W4736-08: WS client certificate presented but not accepted.");

						io = ssl;

						break;

					case "http":
					case "ws":
						break;

					default:
						throw new NotSupportedException("E4556-05: web-socket scheme " + uri.Scheme.Quote() + " was not supported.");
				}

				// Ownership passes to the properties here, and nulling the locals keeps the
				// finally block from disposing the live stream and socket; on any earlier failure
				// the finally block disposes whatever had been created.
				Client = client;
				IO = io;

				client = null;
				ssl = null;
				io = null;

				// upgrade...

				bool upgraded;

				// retry++ < 1 allows at most two upgrade attempts: 0 < 1 loops once more and 1 < 1
				// stops.
				int retry = 0;

				do
				{
					// request

					var upgrade = await CreateHttpUpgradeRequest();
					await WriteIO(upgrade);

					// response

					upgraded = await ReadHttpUpgradeResponse();

					if (upgraded)
						break;

				} while (retry++ < 1);

				SetState(WebSocketState.Open);

				// Scheduled after Open, so the callback's Open check passes and the timer keeps
				// re-arming itself.
				SchedulePongTimer();

				CommunicationMonitor.Report(CommunicationMonitorEventCode.Success, "WS", Parameters.Location, Parameters.UserName);
				perfe.AddEventKey("Communication.Client.WebSocket.Connect.Success");
			}
			catch (Exception x)
			{
				x = x.PruneToSignificant();

				perfe.AddEventKey("Communication.Client.WebSocket.Connect.Failed");

				if (CommunicationMonitor.Report(CommunicationMonitorEventCode.ConnectionFailed, "WS", Parameters.Location, Parameters.UserName))
					Warning(ShowErrors, "W4923-12: WS connect " + Parameters.Location + " failed [" + x.GetType().Name + "]:", x, Log.GetStackTrace());

				throw x.PreserveStackTrace();
			}
			finally
			{
				client?.Dispose();
				ssl?.Dispose();
				io?.Dispose();

				perfe.Dispose();
			}
		}

		private async Task<ArraySegment<byte>> CreateHttpUpgradeRequest()
		{
			string token = null;

			// prefer Parameters.AccessToken, secondly probe

			var headers = new NameValueCollection();
			headers["Host"] = URI.Authority;
			headers["Connection"] = "Upgrade";
			headers["Upgrade"] = "websocket";
			headers["Sec-WebSocket-Key"] = SecKey;
			headers["Sec-WebSocket-Version"] = "13";

			// AccessToken wins; failing that, the factory is called only if TLS did not
			// authenticate the client although certificates were configured. With no token, no
			// Authorization header is sent.
			if (null != AccessToken)
				token = AccessToken;
			else
			if (!IsClientAuthenticated && HasCertificates && (null != Parameters.TokenFactory))
				token = await Parameters.TokenFactory();

			if (null != token)
				headers["Authorization"] = "Bearer " + token;

			// bodyless request (upgrade)

			byte[] bytes;

			using (var ms = new MemoryStream())
			using (var osw = new StreamWriter(ms, Encoding.ASCII))
			{
				osw.NewLine = "\r\n";
				osw.WriteLine("GET " + URI.PathAndQuery + " HTTP/1.1");

				foreach (var key in headers.Keys)
					osw.WriteLine(key + ": " + headers[key as string]);

				osw.WriteLine();
				osw.Flush();

				bytes = ms.ToArray();
				return new ArraySegment<byte>(bytes);
			}
		}

		/// <summary>
		/// Appends each read to one 4096-byte buffer until the bytes received so far contain the
		/// blank line that ends the response headers. It then parses the status and headers,
		/// verifies the accept header, and passes any bytes read past the headers to ReadBuffer as
		/// the start of the frame data.
		/// </summary>
		private async Task<bool> ReadHttpUpgradeResponse()
		{
			const int N = 4096;
			bool result = true;
			int offset = 0;
			var iobuffer = new byte[N];
			// Each CRLF-terminated line after the status text becomes one capture of the header
			// group, and ParseHeaders turns those captures into name and value pairs.
			Regex rxheader = new Regex("HTTP/1.\\d\\s+(?<status>[0-9]{3})\\s+(?<message>.*)(?<header>.*\\r\\n)+\\r\\n");

			// wait ⩽ 4K for \r\n\r\n to terminate http response

			do
			{
				var resridue = N - offset;
				var read = await IO.ReadAsync(iobuffer, offset, resridue);

				if (0 < read)
				{
					offset += read;

					// Rescans from the start of the buffer each time, so a terminator split across
					// two reads is still found.
					var headerstr = ReadHttpResponseHeader(iobuffer, 0, offset);

					if (null != headerstr)
					{
						var match = rxheader.Match(headerstr);

						if (match.Success)
						{
							var status = Int32.Parse(match.Groups["status"].Value);
							var headers = ParseHeaders( match.Groups["header"].Captures.Cast<Capture>().Select((c) => c.Value) );

							if (401 == status)
							{
								if (null == AccessToken)
									throw new NotImplementedException("E4735-26: TODO: request access-token.");
							}

							// ... required headers

							CheckSecAccept(headers);

							// overread: beginning of data

							var eidx = headerstr.Length;
							// headerstr is ASCII, so its length equals the number of bytes up to
							// the blank line; with 150 bytes read and a 129-byte header, the
							// remaining 21 bytes go to ReadBuffer.
							ReadBuffer.Write(iobuffer, eidx, offset - eidx);

							// done...

							break;
						}
						else
							throw new WebSocketException("E4555-13: parsing HTTP response failed.");
					}

					// else ...is incomplete → continue reading
				}
				else
					throw new WebSocketException("E4555-12: web-socket network connection closed.");

			} while (offset <= N);

			return result;
		}

		/// <summary>
		/// Returns null for a null or non-Base64 argument, so CheckSecAccept treats a missing
		/// header and a malformed one the same way.
		/// </summary>
		private byte[] TryDecodeBase64String(string argument)
		{
			try
			{
				return Convert.FromBase64String(argument);
			}
			catch (Exception)
			{
				return null;
			}
		}

		private void CheckSecAccept(NameValueCollection headers)
		{
			const string hdr = "Sec-WebSocket-Accept";

			var responseHash = TryDecodeBase64String(headers[hdr]);

			if (null != responseHash)
			{
				// expect

				var expectHash = (SecKey + WebSocketConstants.StaticUUID).ToUTF8().ToSHA1();

				if (0 != ByteArrayComparer.CompareS(responseHash, expectHash))
					throw new WebSocketException("E4556-02: web-socket header " + hdr.Quote() + " was invalid.");
			}
			else
				throw new WebSocketException("E4556-01: web-socket header " + hdr.Quote() + " was missing or malformed.");
		}

		/// <summary>
		/// Splits each line at its first colon and trims both parts, so "Upgrade: websocket\r\n"
		/// gives Upgrade = websocket. Lines with no colon, or with nothing on one side of it, are
		/// dropped, and a repeated name keeps its last value.
		/// </summary>
		private NameValueCollection ParseHeaders(IEnumerable<string> enumerable)
		{
			var pair = new NameValueCollection();

			foreach (var head in enumerable)
			{
				var parse = head.Split(new char[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
				var st = parse.Select( (p) => p.Trim() ).ToArray();

				if (2 == st.Length)
					pair[st[0]] = st[1];
			}

			return pair;
		}

		/// <summary>
		/// Tracks progress through CR LF CR LF with a state that counts down from 4, and any byte
		/// that breaks the sequence resets it to 4. At state 0, end is one past the final LF, so
		/// the returned string includes the blank line; if count runs out first, null means the
		/// headers are still incomplete.
		/// </summary>
		private string ReadHttpResponseHeader(byte[] buffer, int offset, int count)
		{
			int state = 0b100, end = 0;

			for (; end < count && 0<state; end++)	// \r, \n, \r, \n
				switch (state)
				{
					case 4:
						if (buffer[offset + end] == '\r')
							state--;
						else
							state = 4;

						break;
					case 3:
						if (buffer[offset + end] == '\n')
							state--;
						else
							state = 4;

						break;
					case 2:
						if (buffer[offset + end] == '\r')
							state--;
						else
							state = 4;

						break;
					case 1:
						if (buffer[offset + end] == '\n')
							state--;
						else
							state = 4;

						break;
				}

			if (0 != state)
				return null;

			return Encoding.ASCII.GetString(buffer, offset, end);
		}

		/// <summary>
		/// SslStream callback: adds every configured certificate to localCertificates and returns
		/// the first one, recording it for the check after the handshake; returns null when none
		/// are configured.
		/// </summary>
		private X509Certificate SelectClientCertificate(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
		{
			X509Certificate2 sel = null;
			var col = Parameters.Certificates;

			if (null != col)
				for (int i = 0; i < col.Count; i++)
				{
					localCertificates.Add(col[i]);

					if (0 == i)
					{
						sel = col[i];
						SelectedClientCertificate = sel;
					}
				}

			return sel;
		}

		#endregion

		#region Message transmission (parsing, sending)

		/// <summary>
		/// Reads the whole ping payload, clears the frame, and sends the same payload back in a
		/// pong through the send queue.
		/// </summary>
		private void ReceivePing(WebSocketFrameHeader frame)
		{
			var bytes = new byte[ frame.PayloadLength ];
			ReadBuffer.Read(bytes, 0, bytes.Length);
			ReadBuffer.ClearFrame();
			SendPong(bytes);
		}

		private void ReceivePong()
		{
			ReadBuffer.ClearFrame();
		}

		private void SendPong(byte[] payload = null)
		{
			payload = payload ?? new byte[0];

			var frame = new Frame(new ArraySegment<byte>(payload), WebSocketCode.Pong, true);
			SendEnqueue(frame);
		}

		/// <summary>
		/// Each firing while Open sends an empty pong and schedules the next one; once the state
		/// leaves Open the chain stops, and Cleanup cancels any timeout still pending.
		/// </summary>
		private void SchedulePongTimer()
		{
			Timers.SetTimeout(this, 5, () =>
			{
				if (State == WebSocketState.Open)
				{
					SendPong();
					SchedulePongTimer();
				}
			});
		}

		/// <summary>
		/// The enqueue and the flushing check share one lock, so a frame added while a flush loop
		/// is running is picked up by that loop instead of starting a second one.
		/// </summary>
		private void SendEnqueue(Frame frame)
		{
			bool isstart;

			lock (_sendqueue)
			{
				// Only the caller that finds no flush loop running starts one, keeping one
				// writer on the stream at a time.
				isstart = !_flushing;
				_flushing = true;
				_sendqueue.Enqueue(frame);
			}

			if (isstart)
				SendFlush();
		}

		/// <summary>
		/// Clearing _flushing in the same lock as the empty-queue or not-Open check lets a later
		/// enqueue or SendResume start a new loop; frames queued outside Open stay queued.
		/// </summary>
		private Frame SendDequeue()
		{
			Frame frame = null;

			lock (_sendqueue)
			{
				if ((WebSocketState.Open == State) && (0 < _sendqueue.Count))
					frame = _sendqueue.Dequeue();
				else
					_flushing = false;
			}

			return frame;
		}

		/// <summary>
		/// Starts a flush only when none is running and frames are waiting.
		/// </summary>
		private void SendResume()
		{
			bool isstart;

			lock (_sendqueue)
			{
				isstart = !_flushing && (0 < _sendqueue.Count);

				if (isstart)
					_flushing = true;
			}

			if (isstart)
				SendFlush();
		}

		/// <summary>
		/// Copies and clears the queue under the lock, then fails each frame outside it, so
		/// continuations on Delivered do not run while the queue is locked.
		/// </summary>
		private void SendFailPending()
		{
			Frame[] pending;

			lock (_sendqueue)
			{
				pending = _sendqueue.ToArray();
				_sendqueue.Clear();
			}

			foreach (var frame in pending)
				frame.SetFailed(new WebSocketException("E4557-03: web-socket client is closed."));
		}

		/// <summary>
		/// Writes one frame at a time, awaiting each write before dequeuing the next. A write error
		/// fails only that frame's Delivered task and the loop moves on; the loop ends when
		/// SendDequeue returns null.
		/// </summary>
		private async void SendFlush()
		{
			while (true)
			{
				var frame = SendDequeue();

				if (null == frame)
					break;

				try
				{
					var bytes = frame.Content;
					// The content is copied into WriteBuffer, which PrepareToSend turns into a
					// framed segment.
					WriteBuffer.Write(bytes.Array, bytes.Offset, bytes.Count);

					// A part after one that did not end its message goes as a continuation;
					// control frames (close, pong) may come between the parts.
					var code = frame.MessageType;
					// Only codes ordered below Close take part here. For example, a Text part
					// without end-of-message followed by a Text part with it goes out as Text,
					// then Continuation, and leaves _continuing false.
					if (WebSocketCode.Close > code)
					{
						if (_continuing)
							code = WebSocketCode.Continuation;
						_continuing = !frame.EndOfMessage;
					}

					var framebuf = WriteBuffer.PrepareToSend(code, frame.EndOfMessage);
					await WriteIO(framebuf);
					frame.SetDelivered();
				}
				catch (Exception x)
				{
					frame.SetFailed(x);
				}
			}
		}

		/// <summary>
		/// One queued message part; Delivered completes once the flush loop has written it, and
		/// faults if the write fails or the connection closes first.
		/// </summary>
		class Frame
		{
			public ArraySegment<byte> Content { get; }
			public WebSocketCode MessageType { get; }
			public bool EndOfMessage { get; }
			public Task Delivered { get => _completion.Task; }

			private readonly TaskCompletionSource<int> _completion;

			public Frame(ArraySegment<byte> content, WebSocketCode messagetype, bool endofmessage)
			{
				Content = content;
				MessageType = messagetype;
				EndOfMessage = endofmessage;
				_completion = new TaskCompletionSource<int>();
			}

			/// <summary>
			/// A TaskCompletionSource throws if it is completed twice, so each frame must end here
			/// or in SetFailed, once.
			/// </summary>
			public void SetDelivered()
			{
				_completion.SetResult(0);
			}

			public void SetFailed(Exception error)
			{
				_completion.SetException(error);
			}
		}

		/// <summary>
		/// In Open the socket must still be connected; if it is not, the connection moves to
		/// Closed, which fails pending frames, and an error is thrown. Connecting passes so that
		/// handshake writes work, and any other state throws.
		/// </summary>
		private void CheckConnected()
		{
			if (WebSocketState.Open == State)
			{
				if (!Client.Connected)
				{
					SetState(WebSocketState.Closed);
					throw new WebSocketException("E4557-02: web-socket client is not connected.");
				}
			}
			else
			if (WebSocketState.Connecting != State)
				throw new WebSocketException("E4557-03: web-socket client is closed.");
		}

		/// <summary>
		/// Flushes after every write so the bytes pass through any stream buffering, including the
		/// TLS layer, before the frame counts as delivered.
		/// </summary>
		private async Task WriteIO(ArraySegment<byte> frame)
		{
			CheckConnected();

			await IO.WriteAsync(frame.Array, frame.Offset, frame.Count);
			await IO.FlushAsync();
		}

		/// <summary>
		/// Queues one message part and waits until it is delivered; any failure is stored in Error
		/// and rethrown unchanged.
		/// </summary>
		public async Task SendAsync(ArraySegment<byte> content, WebSocketMessageType messagetype, bool endofmessage, CancellationToken cancellationtoken)
		{
			try
			{
				CheckConnected();

				// The message type is cast directly to the frame code.
				var frame = new Frame(content, (WebSocketCode)messagetype, endofmessage);
				SendEnqueue(frame);

				await frame.Delivered;
			}
			catch (Exception x)
			{
				Warning(ShowErrors, "W4737-04: WSC <#### " + x.Message, x);
				Error = x.PruneToSignificant();
				throw;
			}
		}

		#endregion

		#region receive (parsing, local copy)

		/// <summary>
		/// Reads until ReadBuffer holds a complete frame, answering pings and discarding pongs and
		/// unknown codes, then copies as much of the data payload as fits into buffer. Any error
		/// moves the connection to Closed before it is rethrown.
		/// </summary>
		public async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationtoken)
		{
			byte[] iobuffer = null;
			var result = new WebSocketReceiveResult();

			CheckConnected();

			try
			{
				bool controlframe;
				WebSocketFrameHeader frame;

				do
				{
					controlframe = false;

					while (!ReadBuffer.IsFrameComplete)
					{
						if (WasDisposed || cancellationtoken.IsCancellationRequested)
							throw new OperationCanceledException("E4931-02: web socket reading cancelled.");

						// A single 8192-byte receive buffer is allocated on first need and reused
						// for later reads within this call.
						iobuffer = iobuffer ?? new byte[8192];
						var nread = await IO.ReadAsync(iobuffer, 0, iobuffer.Length, cancellationtoken);

						if (0 < nread)
							ReadBuffer.Write(iobuffer, 0, nread);
						else
							throw new WebSocketException(true, "E4555-11: web-socket network connection closed.");
					}

					frame = ReadBuffer.CurrentFrame;

					switch (frame.Code)
					{
						case WebSocketCode.Text:
						case WebSocketCode.Binary:
							break;

						case WebSocketCode.Ping:
							ReceivePing(frame);
							controlframe = true;
							break;
						case WebSocketCode.Pong:
							ReceivePong();
							controlframe = true;
							break;

						// Entering Closed runs Cleanup; the loop then ends because controlframe
						// stays false.
						case WebSocketCode.Close:
							Warning(ShowLowIO, "W4556-13: WS close received.");
							SetState(WebSocketState.Closed);
							break;

						default:
							Warning(true, "W4556-14: WS client code " + frame.Code + " was ignored.");
							ReadBuffer.ClearFrame();
							controlframe = true;
							break;
					}

				} while (controlframe);

				result.Count = ReadBuffer.Read(buffer.Array, buffer.Offset, buffer.Count);
				result.EndOfMessage = ReadBuffer.IsAtEof;
				result.MessageType = (WebSocketMessageType)frame.Code;

				// The frame is cleared only once its payload is used up, so a payload larger than
				// buffer is returned over several calls.
				if (ReadBuffer.IsAtEof)
					ReadBuffer.ClearFrame();
			}
			catch (Exception x)
			{
				Warning(ShowErrors, "W4737-04: WSC ####> " + x.Message, x);

				// store until disposed.

				Error = x.PruneToSignificant();

				if (!(x is ObjectDisposedException))
					Warning(ShowSetup, "W4557-01: WS client receive error [" + x.GetType().Name + "]:", x);

				SetState(WebSocketState.Closed);
				throw x.PreserveStackTrace();
			}

			return result;
		}

		#endregion
	}
}
