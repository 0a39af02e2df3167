/*
 * Runs an authentication handshake over length-prefixed TCP frames, then carries traffic through a
 * protected stream. Outbound instances connect asynchronously and inbound ones start from an
 * accepted client; both then enter Authenticating, where each received frame goes to the
 * authentication protocol. After completion, received frames are written into the protected
 * stream, and output it makes available is read into the write buffer and sent as one frame. Every
 * async callback and stream notification is turned into a queued event, and the handlers
 * registered in the constructor share the two memory buffers and the pending read and write
 * results.
 */
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Sockets.Abstract;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using Common;
using Common.Stateful;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using static BRIVOTEC.Network.Sockets.Abstract.Connector;

namespace BRIVOTEC.Network.Sockets
{
	internal class ProtectedSocketConnector :
		SocketConnector
	{
		/// <summary>
		/// Every frame starts with this many bytes holding the payload length from BitConverter, so
		/// host byte order; the length excludes the header itself.
		/// </summary>
		private const int HeaderByteSize = 4;

		public override TcpClient C => _tcpc;

		/// <summary>
		/// Final waits until both pending async results are cleared by their completion handlers,
		/// which call TryEnterFinal while Terminating.
		/// </summary>
		protected override bool CanEnterFinal => base.CanEnterFinal &&
			null == _readar && null == _writear;

		protected IPEndPoint EP { get; }

		protected sealed override Stream IO => PIO;

		protected IAuthenticationProtocol AC => _ac.Value;

		/// <summary>
		/// Set from the remote credential when authentication completes; AdapterDataAccept rejects
		/// data from any other address.
		/// </summary>
		protected NetworkAddress? AuthenticatedAddress { get; private set; }

		public override bool IsInbound { get; }

		protected bool ShowRawIO => ClassTrace.IsTraceEnabled(typeof(ProtectedSocketConnectorIOTraceFlag));

		protected bool ShowSecurity => ClassTrace.IsTraceEnabled(typeof(ProtectedSocketConnectorSecurityTraceFlag));

		private ProtectedStream PIO => _pio.Value;

		public override object RemoteEP => EP;

		private Stream RawIO => _rawio.Value;

		protected ISecurityProvider Security { get; }

		[Conditional("DEBUG")]
		protected void TracePDU(string message) =>
			Trace(ShowRawIO, message);

		/// <summary>
		/// InvalidateConnection installs fresh lazy factories and WriteBufferReset reserves the
		/// frame header before any handler can run.
		/// </summary>
		private ProtectedSocketConnector(INetworkAdapter adapter, ISecurityProvider security) :
			base(adapter)
		{
			Security = security ?? throw new ArgumentNullException(nameof(security));
			_readbuffer = new MemoryStream();
			_writebuffer = new MemoryStream();

			InvalidateConnection();
			WriteBufferReset();

			AddHandler<AuthenticateStartEvent>(ProcessAuthenticateStart);
			AddHandler<AuthenticateCompleteEvent>(ProcessAuthenticateComplete);

			AddHandler<RawWriteStartEvent>(ProcessRawWriteStart);
			AddHandler<RawWriteCompleteEvent>(ProcessRawWriteComplete);
			AddHandler<RawReadStartEvent>(ProcessRawReadStart);
			AddHandler<RawReadCompleteEvent>(ProcessRawReadComplete);
			AddHandler<RawClosedEvent>(ProcessRawClosed);

			AddHandler<ProtectedDataAvailableEvent>(ProcessReadProtected);
			AddHandler<ProtectedBufferAvailableEvent>(ProcessWriteProtected);
		}

		public ProtectedSocketConnector(INetworkAdapter adapter, ISecurityProvider security, IPEndPoint ep) :
			this(adapter, security)
		{
			EP = ep;
			_tcpc = new TcpClient();
			IsInbound = false;
		}

		public ProtectedSocketConnector(INetworkAdapter adapter, ISecurityProvider security, TcpClient c) :
			this(adapter, security)
		{
			_tcpc = c ?? throw new ArgumentNullException(nameof(c));
			// Null when the accepted socket's remote endpoint is not an IPEndPoint.
			EP = c.Client.RemoteEndPoint as IPEndPoint;
			IsInbound = true;
		}

		/// <summary>
		/// With final, the protected stream factory is also dropped and the raw network stream
		/// closed; Terminating uses the non-final form, so pending completions can still reach
		/// RawIO for EndRead and EndWrite.
		/// </summary>
		private void Cleanup(bool final = false)
		{
			if (null != _tcpc)
			{
				_tcpc.Close();
				_tcpc = null;
			}

			if (null != _ac &&
				_ac.IsValueCreated)
			{
				_ac = null;
			}

			if (null != _pio &&
				_pio.IsValueCreated)
			{
				_pio.Value.Close();
			}

			if (final && null != _pio)
			{
				_pio = null;
			}

			if (final &&
				null != _rawio &&
				_rawio.IsValueCreated)
			{
				_rawio.Value.Close();
				_rawio = null;
			}
		}

		public override string ToString() =>
			$"PSC({Adapter.ID}, {_sequence}, {(IsInbound ? "in" : "out")})";

		/// <summary>
		/// Closes everything from the previous attempt and installs new lazy factories, so the next
		/// attempt builds a fresh session and streams on first use.
		/// </summary>
		private void InvalidateConnection()
		{
			Cleanup(true);

			_tcpc = new TcpClient();
			_ac = new Lazy<IAuthenticationProtocol>(ValidateAC);
			_pio = new Lazy<ProtectedStream>(ValidatePIO);
			_rawio = new Lazy<Stream>(ValidateRawIO);

			Trace(ShowSecurity, $"M4049-15: connection invalidated.");
		}

		private ProtectedStream ValidatePIO()
		{
			// Stream notifications are queued as connector events instead of being handled on the
			// stream's own callback.
			var pio = new S5196ProtectedStream(AC, IsInbound);
			pio.DataAvailable += new EventHandler((sender, args) =>
				QueueEvent(new ProtectedDataAvailableEvent()));
			pio.BufferAvailable += new EventHandler((sender, args) =>
				QueueEvent(new ProtectedBufferAvailableEvent()));

			Trace(ShowRawIO, $"M4049-13: using [{pio}].");
			return pio;
		}

		private Stream ValidateRawIO()
		{
			return C.GetStream();
		}

		private IAuthenticationProtocol ValidateAC()
		{
			// The session's role follows IsInbound: server for inbound, client for outbound.
			var ac = CubeNetAuthenticationFactory.CreateConnectorSession(
				Adapter.GetService<IAuthenticationManager>(),
				LocalAddress, IsInbound, "P5191");

			Trace(ShowSecurity, $"M4056-12: authentication " +
				$"{(IsInbound ? "server" : "client")} context [{ac}] created.");

			return ac;
		}

		protected override void OnEnterState(StateBase snew)
		{
			base.OnEnterState(snew);

			if (snew is Authenticating)
			{
				AuthenticationInitiate();
			}
		}

		protected override bool OnResetOutgoing()
		{
			// Discards the previous connection before the base resets an outgoing attempt.
			InvalidateConnection();
			return base.OnResetOutgoing();
		}

		protected override void OnEnterFinal()
		{
			Cleanup(true);

			base.OnEnterFinal();
		}

		protected override void OnEnterTerminating()
		{
			Cleanup();

			base.OnEnterTerminating();
		}

		private void ProcessAuthenticateStart(AuthenticateStartEvent e)
		{
			try
			{
				// Authentication only starts from Connecting; that state is kept so completion can
				// return to it.
				if (State is Connecting connecting)
				{
					SetState(new Authenticating(connecting));
				}
				else
				{
					ReportUnhandledEvent(e);
				}
			}
			catch (Exception exception)
			{
				QueueEvent(new ErrorEvent(exception));
			}
		}

		private void ProcessAuthenticateComplete(AuthenticateCompleteEvent e)
		{
			if (State is Authenticating authenticating)
			{
				// The session is registered before returning to Connecting and starting the link,
				// so AuthenticatedAddress is set before adapter data is checked.
				AuthenticationComplete();
				SetState(authenticating.Previous);
				LinkStart();
			}
			else
			{
				ReportUnhandledEvent(e);
			}
		}

		private void ProcessRawWriteStart(RawWriteStartEvent e)
		{
			RawWriteStart();
		}

		private void ProcessRawWriteComplete(RawWriteCompleteEvent e)
		{
			// After a successful write, anything appended meanwhile is sent, then more protected
			// output is pulled into the freed buffer.
			if (RawWriteComplete(e))
			{
				RawWriteStart();
				ProtectedReadToBuffer();
			}

			if (State is Terminating)
			{
				TryEnterFinal();
			}
		}

		private void ProcessRawReadStart(RawReadStartEvent e)
		{
			// Only one raw read is kept outstanding.
			if (null == _readar)
			{
				RawReadBegin();
			}
			else
			{
				ReportUnhandledEvent(e);
			}
		}

		private void ProcessRawReadComplete(RawReadCompleteEvent e)
		{
			RawReadComplete(e);

			// Reading continues in these states; in Terminating this completion may have been the
			// last one blocking Final.
			if (State is Connecting ||
				State is Ready ||
				State is Authenticating)
			{
				RawReadBegin();
			}
			else if (State is Terminating)
			{
				TryEnterFinal();
			}
			else
			{
				ReportUnhandledEvent(e);
			}
		}

		private void ProcessRawClosed(RawClosedEvent e)
		{
			// A closed stream outside Terminating or Final becomes a CloseEvent; in Final it is
			// ignored.
			if (State is Terminating)
			{
				TryEnterFinal();
			}
			else if (State is Final)
			{ }
			else
			{
				QueueEvent(new CloseEvent());
			}
		}

		private void ProcessWriteProtected(ProtectedBufferAvailableEvent e)
		{
			if (null == _readar)
			{
				RawReadBegin();
			}
		}

		private void ProcessReadProtected(ProtectedDataAvailableEvent e)
		{
			if (State is Connecting ||
				State is Ready)
			{
				ProtectedReadToBuffer();
			}
			else if (State is Closing)
			{ }
			else
			{
				ReportUnhandledEvent(e);
			}
		}

		protected override void OnInitialize()
		{
			// An accepted client is already connected, so it authenticates at once; outbound
			// connects first and ConnectCompleted queues the start.
			if (IsInbound)
			{
				QueueEvent(new AuthenticateStartEvent());
			}
			else
			{
				C.BeginConnect(EP.Address!, EP.Port,
					new AsyncCallback(ConnectCompleted), null);
			}
		}

		protected override void AdapterDataAccept(AdapterDataEvent e)
		{
			if (e.AD.AdapterAddress != AuthenticatedAddress)
			{
				throw new AuthenticationException($"E5197-12: remote adapter " +
					$"address mismatch: expected {AuthenticatedAddress}, got " +
					$"{e.AD.AdapterAddress}.");
			}

			base.AdapterDataAccept(e);
		}

		private void AuthenticationInitiate()
		{
			// The client produces the first token from a null input; the server waits for the
			// peer's first frame. Both sides then start reading.
			if (!IsInbound)
			{
				var data = AC.Transact(null);

				if (null != data)
				{
					WriteFrameData(data, 0, data.Length);
				}
			}

			QueueEvent(new RawReadStartEvent());
		}

		/// <summary>
		/// The read buffer is already positioned past the frame header, so this consumes exactly
		/// one frame's payload.
		/// </summary>
		private void AuthenticationReceiveData(int payload)
		{
			try
			{
				var data = new byte[payload];
				var readcount = _readbuffer.Read(data, 0, payload);
				var output = AC.Transact(data);

				var exception = AC.Error;

				// An error takes priority over completion; any output token is still framed and
				// sent, so the peer receives the final token too.
				if (null != exception)
				{
					QueueEvent(new ErrorEvent(exception));
				}
				else if (AC.IsCompleted)
				{
					QueueEvent(new AuthenticateCompleteEvent());
				}

				if (null != output)
				{
					WriteFrameData(output, 0, output.Length);
				}
			}
			catch (Exception exception)
			{
				QueueEvent(new ErrorEvent(exception));
			}
		}

		private void AuthenticationComplete()
		{
			AuthenticatedAddress = NetworkAddressManager.AM.Register(AC.RemoteCredential);

			Adapter.GetService<IAuthenticationManager>(out var am);
			// The session gets the inbound side's address first on both ends: the remote address
			// for inbound, the local one for outbound.
			am.RegisterSession(new ConnectorAuthenticationSession(AC,
				IsInbound ? AuthenticatedAddress : LocalAddress,
				IsInbound ? LocalAddress : AuthenticatedAddress,
				IsInbound));
		}

		/// <summary>
		/// Output is read only while the write position sits right after the empty header, so a
		/// frame handed to BeginWrite is never appended to.
		/// </summary>
		private void ProtectedReadToBuffer()
		{
			/* Protected write may be triggered whenever 
			 * we are connecting (upgrading routing state) or
			 * after connection was completed, but nothing
			 * is stored in write buffer yet. */

			if (HeaderByteSize == _writebuffer.Position &&
				(State is Connecting || State is Ready) &&
				PIO.IsDataAvailable)
			{
				_writebuffer.Seek(0, SeekOrigin.End);
				PIO.ProtectedRead(_writebuffer);
				QueueEvent(new RawWriteStartEvent());
			}
		}

		private void RawWriteStart()
		{
			byte[]? data = null;

			try
			{
				// With a write pending or only the header buffered, the data stays queued;
				// ProcessRawWriteComplete calls this again.
				if (HeaderByteSize < _writebuffer.Length &&
					null == _writear &&
					C.Connected)
				{
					// Example: 100 payload bytes give a 104-byte buffer whose header holds 100,
					// and all 104 bytes are sent.
					WriteBufferPrepare();
					var count = (int)_writebuffer.Length;
					data = BP.Allocate(count, "M3036-04-psc-raw-write");

					_writebuffer.Position = 0;
					_writebuffer.Read(data, 0, count);

					_writear = RawIO.BeginWrite(
						data, 0, count,
						new AsyncCallback(ar => QueueEvent(
							new RawWriteCompleteEvent(ar, count))),
						data);

					// Ownership passes to the async write, so finally must not release it;
					// RawWriteComplete releases it via AsyncState.
					data = null;
					WriteBufferReset();
				}
			}
			catch (Exception exception)
			{
				QueueEvent(new ErrorEvent(exception));
			}
			finally
			{
				BP.Release(data);
			}
		}

		/// <summary>
		/// Returns false only for a failure other than disposal; the pooled buffer is released in
		/// every case.
		/// </summary>
		private bool RawWriteComplete(RawWriteCompleteEvent e)
		{
			var allcontinue = true;
			var buffer = e.AR.AsyncState as byte[];

			try
			{
				// Cleared before EndWrite so a throwing completion does not leave a write looking
				// pending.
				_writear = null;
				RawIO.EndWrite(e.AR);
			}
			catch (ObjectDisposedException)
			{
				/* Closing raw I/O stream from outside. */
			}
			catch (Exception exception)
			{
				QueueEvent(new ErrorEvent(exception));
				allcontinue = false;
			}
			finally
			{
				BP.Release(buffer);
			}

			return allcontinue;
		}

		/// <summary>
		/// Four zero bytes stand in for the length, leaving position 4, which ProtectedReadToBuffer
		/// treats as empty.
		/// </summary>
		private void WriteBufferReset()
		{
			_writebuffer.Position = 0;
			_writebuffer.Write(new byte[HeaderByteSize]);
			_writebuffer.SetLength(HeaderByteSize);
		}

		private void WriteBufferPrepare()
		{
			var payload = (int)_writebuffer.Length - HeaderByteSize;
			_writebuffer.Position = 0;
			_writebuffer.Write(BitConverter.GetBytes(payload), 0, HeaderByteSize);
		}

		/// <summary>
		/// Appends and tries to send at once; while a write is pending the bytes wait and go out
		/// with the next frame.
		/// </summary>
		private void WriteFrameData(byte[] data, int offset, int length)
		{
			_writebuffer.Seek(0, SeekOrigin.End);
			_writebuffer.Write(data, offset, length);
			RawWriteStart();
		}

		private void RawReadBegin()
		{
			byte[]? data = null;

			try
			{
				// Pooled 4096-byte buffer; ownership passes to the async read exactly as for
				// writes.
				data = BP.Allocate(4096L,
					"M4054-11-psc-raw-read");

				_readar = RawIO.BeginRead(
					data, 0, data.Length,
					new AsyncCallback(ar => QueueEvent(
						new RawReadCompleteEvent(ar))),
					data);
				data = null;
			}
			catch (ObjectDisposedException)
			{
				/* Closing raw I/O stream from outside. */
				QueueEvent(new RawClosedEvent());
			}
			catch (Exception exception)
			{
				QueueEvent(new ErrorEvent(exception));
			}
			finally
			{
				BP.Release(data);
			}
		}

		private void RawReadComplete(RawReadCompleteEvent e)
		{
			int count;
			var buffer = e.AR.AsyncState as byte[];

			try
			{
				_readar = null;
				count = RawIO.EndRead(e.AR);

				// A zero count means the peer closed the connection.
				if (0 < count)
				{
					_readbuffer.Seek(0, SeekOrigin.End);
					_readbuffer.Write(buffer, 0, count);
					ReadDisassemble();
				}
				else
				{
					QueueEvent(new RawClosedEvent());
				}
			}
			catch (ObjectDisposedException)
			{
				/* Closing raw I/O stream from outside. */
				QueueEvent(new RawClosedEvent());
			}
			catch (Exception exception)
			{
				QueueEvent(new ErrorEvent(exception));
			}
			finally
			{
				BP.Release(buffer);
			}
		}

		/// <summary>
		/// Walks complete frames from the start. Example: 10 buffered bytes with header 6 form one
		/// frame and are consumed; 8 bytes with header 6 are incomplete and left for the next read.
		/// </summary>
		private void ReadDisassemble()
		{
			var head = new byte[HeaderByteSize];

			_readbuffer.Position = 0;
			while (_readbuffer.Position + HeaderByteSize <= _readbuffer.Length)
			{
				_readbuffer.Read(head, 0, HeaderByteSize);

				var payload = BitConverter.ToInt32(head, 0);
				// A negative length cannot be a valid frame and fails the read.
				if (0 > payload)
				{
					throw new InvalidDataException($"E4055-04: invalid " +
						$"frame length {payload}.");
				}

				if (_readbuffer.Position + payload <= _readbuffer.Length)
				{
					Trace(ShowRawIO, $"M4055-03: ~~~~> " +
						$"0x{HeaderByteSize + payload:X4} bytes.");
					if (State is Authenticating)
					{
						AuthenticationReceiveData(payload);
						// Only one handshake frame is handled per call; following bytes stay
						// buffered for a later call.
						break;
					}
					PIO.ProtectedWrite(_readbuffer, payload);
				}
				else
				{
					// Rewinds over the header so the next call rereads it once the payload is
					// complete.
					_readbuffer.Seek(-HeaderByteSize, SeekOrigin.Current);
					break;
				}
			}
			TruncateLeft(_readbuffer);
		}

		/// <summary>
		/// Runs on the socket callback, so results are handed to the event queue.
		/// </summary>
		private void ConnectCompleted(IAsyncResult ar)
		{
			try
			{
				C.EndConnect(ar);
				QueueEvent(new AuthenticateStartEvent());
			}
			catch (Exception exception)
			{
				QueueEvent(new ErrorEvent(exception));
			}
		}

		private class Authenticating : Installing
		{
			public Connecting Previous { get; }

			public Authenticating(Connecting previous)
			{
				Previous = previous;
			}
		}

		private class AuthenticateStartEvent : EventBase
		{
			public AuthenticateStartEvent()
			{ }
		}

		private class AuthenticateCompleteEvent : EventBase
		{
			public AuthenticateCompleteEvent()
			{ }
		}

		private class RawReadStartEvent : EventBase
		{
			public RawReadStartEvent()
			{ }
		}

		private class RawReadCompleteEvent : TransferEvent
		{
			public RawReadCompleteEvent(IAsyncResult ar) :
				base(ar)
			{ }
		}

		private class RawWriteStartEvent : EventBase
		{
			public RawWriteStartEvent()
			{ }
		}

		private class RawWriteCompleteEvent : TransferEvent
		{
			public readonly int Count;

			public RawWriteCompleteEvent(IAsyncResult ar, int count) :
				base(ar)
			{
				Count = count;
			}
		}

		private class RawClosedEvent : EventBase
		{
			public RawClosedEvent()
			{ }
		}

		private class ProtectedDataAvailableEvent : EventBase
		{
			public ProtectedDataAvailableEvent()
			{ }
		}

		private class ProtectedBufferAvailableEvent : EventBase
		{
			public ProtectedBufferAvailableEvent()
			{ }
		}

		private TcpClient? _tcpc;
		private Lazy<Stream>? _rawio;
		private Lazy<ProtectedStream>? _pio;
		private Lazy<IAuthenticationProtocol>? _ac;

		private readonly MemoryStream _writebuffer;
		private readonly MemoryStream _readbuffer;
		private IAsyncResult? _writear;
		private IAsyncResult? _readar;
	}
}
