/*
 * Declares the vocabulary of an event-driven SMTP client: state classes that a derived client sets
 * as its current state, event classes that it queues and dispatches, and the trace switches and
 * logging helpers it reports through. States and events carry only the data that must outlive one
 * step, such as the submitted message, the recipient index, the send buffer and the last error.
 * Each instance takes a process-wide sequence number at construction, which ToString shows so that
 * log lines from several clients can be told apart.
 */
#define DEBUGX
#define SS_DELAYED_CONNECT
#define SS_TRANSMIT_ASYNC

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using Common;



namespace Communication.Client.SMTP.Implementation
{
	using Communication.Diagnostics;



	public abstract partial class SmtpClient00Abstract : IDisposable
	{
		#region Infrastructure

		public abstract ICollection<string> Capabilities { get; }

		
		public abstract string HostName { get; set; }


		public abstract int Port { get; set; }


		/// <summary>
		/// Built from HostName and Port on each read, and restricted to IPv4 addresses by
		/// AddressFamily.InterNetwork.
		/// </summary>
		public virtual EndPoint ServerEndPoint => new DnsEndPoint(HostName, Port, AddressFamily.InterNetwork);


		public abstract IEnumerable<Exception> Errors { get; }


		public abstract bool IsSecure { get; }

		
		public abstract bool IsCredentialAvailable { get; }

		#endregion

		#region States

		protected abstract class StateBase
		{
			/// <summary>
			/// Names the concrete state class, which is what state traces and error texts show.
			/// </summary>
			public override string ToString() => GetType().Name;
		}


		protected abstract class Connecting : StateBase
		{
		}


		/// <summary>
		/// Base of the states that serve one submitted message. SmtpClient completes E with Error
		/// when the machine leaves these states for one outside them, so the Error set here becomes
		/// the submitter's result.
		/// </summary>
		protected abstract class ActiveStateBase : StateBase
		{
			public readonly SubmitMessageEvent E;


			public Exception Error { get; private set; }


			public ActiveStateBase(SubmitMessageEvent e)
			{
				E = e;
			}


			public void SetError(Exception error)
			{
				Error = error;
			}
		}

		
		protected abstract class Authentication : StateBase
		{

		}


		protected class Initial : StateBase
		{
		}


		protected class ResolvingHost : Connecting
		{
		}

		protected class ConnectingSocket : Connecting
		{
		}


		protected class Connected : StateBase
		{
		}


		protected class Failed : StateBase
		{
			public readonly Exception Error;

			public Failed(Exception ex)
			{
				Error = ex;
			}
		}


		protected class ReadPrompt : StateBase
		{

		}


		protected class InquiryCapabilities : StateBase
		{

		}
	
		
		protected class EnableSecurity : StateBase
		{

		}


		protected class AuthenticateUser : Authentication
		{

		}


		protected class AuthenticatePassword : Authentication
		{

		}


		protected class Ready : StateBase
		{
		}


		protected class Submission : ActiveStateBase
		{
			/// <summary>
			/// Starts at -1 while MAIL FROM is still unsent, then holds the index of the next
			/// recipient to send RCPT TO for.
			/// </summary>
			public int Index;

			public Submission(SubmitMessageEvent e) : base(e)
			{
				Index = -1;
			}
		}


		protected class Transmission : ActiveStateBase, INotifyWriteCompletionRequested
		{
			public readonly byte[] Buffer;
			/// <summary>
			/// Dot-stuffing state kept across buffer reads: 0 at the start of a line, 1 after CR, 2
			/// inside a line. It starts at 0, so the first byte of the content counts as a line
			/// start.
			/// </summary>
			public int state;
			
			public Transmission(Submission s) : base(s.E)
			{
				// The content is read and sent in chunks of this fixed size.
				Buffer = new byte[0xe7];
			}
		}


		protected class Conclusion : ActiveStateBase
		{
			public Conclusion(ActiveStateBase s) : base(s.E)
			{
			}
		}


		protected class TerminatingAbnormally : StateBase
		{
			public readonly Exception Error;

			public TerminatingAbnormally(Exception ex)
			{
				Error = ex;
			}
		}


		protected class Closing : StateBase
		{

		}

		
		protected class Final : StateBase
		{
		}

		#endregion

		#region Events
		
		protected abstract class SmtpClientEvent
		{
			public override string ToString() => GetType().Name;
		}


		/// <summary>
		/// Waitable events are the ones a caller blocks on until a handler completes them with a
		/// result or an error.
		/// </summary>
		protected abstract class SmtpClientWaitableEvent : WaitableEvent
		{
			public override string ToString() => GetType().Name;
		}


		protected abstract class AsyncResultEvent : SmtpClientEvent
		{
			public readonly IAsyncResult AR;


			public AsyncResultEvent(IAsyncResult ar)
			{
				AR = ar;
			}
		}


		protected class ConnectEvent : SmtpClientWaitableEvent
		{
		}


		protected class ConnectionReadyEvent : SmtpClientEvent
		{
		}


		protected class ConnectionClosedEvent : SmtpClientEvent
		{
		}


		protected class ResolveBeginEvent : SmtpClientEvent
		{
		}


		protected class SwitchToSecureEvent : SmtpClientEvent
		{
		}


		protected class SecurityEnabledEvent : SmtpClientEvent
		{
		}


		protected class ReceiveEvent : SmtpClientEvent
		{
		}


		protected class SentEvent : SmtpClientEvent
		{
		}


		protected class CloseEvent : SmtpClientWaitableEvent
		{
		}


		protected class SubmitMessageEvent : SmtpClientWaitableEvent
		{
			public readonly Stream            Content;
			public readonly SmtpMessageParameters Parameters;

			public SubmitMessageEvent(Stream content, SmtpMessageParameters p)
			{
				// Both arguments are required; a message cannot be sent without its content, or
				// without the sender and recipients in the parameters.
				Content = content ?? throw new ArgumentNullException();
				Parameters = p ?? throw new ArgumentNullException();
			}
		}


		protected class ReadCompleteEvent : AsyncResultEvent
		{
			public ReadCompleteEvent(IAsyncResult ar) : base(ar)
			{
			}
		}


		protected class WriteEvent : SmtpClientEvent
		{
		}


		protected class WriteCompleteEvent : AsyncResultEvent
		{
			public WriteCompleteEvent(IAsyncResult ar) : base(ar)
			{
			}	
		}


		protected class ResponseReceivedEvent : SmtpClientEvent
		{
			/// <summary>
			/// Reply code from the server, such as 250 or 354; Remainder holds the text that came
			/// with it.
			/// </summary>
			public readonly int Status; 
			public readonly string Remainder;

			public ResponseReceivedEvent(int status, string message)
			{
				Status = status;
				Remainder = message;
			}
		}
		

		protected class InitiateAuthenticationEvent : SmtpClientEvent
		{
		}


		protected class ErrorEvent : SmtpClientEvent
		{
			public readonly Exception Error;

			public ErrorEvent(Exception error)
			{
				Error = error;
			}
		}

		#endregion

		#region Logic

		/// <summary>
		/// Shared by all instances and changed only through Interlocked.Increment in the
		/// constructor.
		/// </summary>
		static int _seed;

		private readonly int _id;


		protected SmtpClient00Abstract()
		{
			// The atomic increment gives clients built at the same time distinct ids; the first
			// client gets 1.
			_id = Interlocked.Increment(ref _seed);
		}


		protected abstract void Dispose(bool disposing);

		
		protected abstract void CheckServerCertificate(object argument);

		
		protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(SmtpClientVerboseTraceFlag));


		/// <summary>
		/// Verbose tracing turns warnings on as well.
		/// </summary>
		protected bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(SmtpClientWarningsTraceFlag));


		protected bool ShowState => ClassTrace.IsTraceEnabled(typeof(SmtpClientStateTraceFlag));


		protected bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(SmtpClientEventsTraceFlag));


		protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(SmtpClientIOTraceFlag));


		protected bool ShowAPI => ClassTrace.IsTraceEnabled(typeof(SmtpClientAPITraceFlag));


		protected abstract void ProcessInitiateAuthentication(InitiateAuthenticationEvent e);
		
		protected abstract void ProcessWrite(WriteEvent e);

		
		protected abstract void ProcessReceive(ReceiveEvent e);


		public override string ToString()
		{
			// Yields, for example, SmtpClient(3), the tag TraceAPI prints left-aligned in a
			// 30-character column.
			return GetType().Name + "(" + _id + ")";
		}


		protected void TraceAPI(string message)
		{
			if (ShowAPI)
			{
				Log.Debug("[{0,-30}] {1}", this, message);
			}
		}


		protected void Status(string message, object data = null)
		{
			if (Verbose)
			{
				Log.CreateDebug().WithSeverity(LogSeverity.status).WithHeader(message).WithData(data).Submit();
			}
		}


		protected void Warning(string message, object data = null)
		{
			if (ShowWarnings)
			{
				Log.CreateWarning().WithHeader(message).WithData(data).Submit();
			}
		}


		protected abstract void ProcessSubmitMessage(SubmitMessageEvent e);


		protected abstract void ProcessConnectionClosed(ConnectionClosedEvent e);


		public void Dispose()
		{
			Dispose(true);
			// Disposal work lives in the Dispose(bool) override, so the finalizer does not need to
			// run afterwards.
			GC.SuppressFinalize(this);
		}
		#endregion
	}
	
}
