/*
 * Runs an SMTP session as a state machine: the constructor registers one handler per event type,
 * Connect and Submit queue a waitable event and block until it completes, OnStateChanged sends the
 * command that belongs to each state entered, and ProcessResponseReceived picks the next state
 * from the server's reply code. A connection moves from the 220 greeting to EHLO, then to STARTTLS
 * and a second EHLO when the link is not yet secure, then to optional AUTH PLAIN, and finally to
 * Ready. Each message then runs MAIL FROM, one RCPT TO per recipient, DATA, the dot-stuffed body
 * and the end-of-data line before it returns to Ready.
 */
#define DEBUGX
#define SS_DELAYED_CONNECT

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common;
using Communication.Diagnostics;
using Serialization.MIME;
using static Communication.Client.SMTP.Implementation.SmtpClient00Abstract;


namespace Communication.Client.SMTP
{
	public class SmtpClient : Implementation.SmtpClient0Z
	{
		public override string HostName { get; set; }

		public string UserName { get; set; }


		public string Password { get; set; }


		public string LocalHostName { get; set; }


		public bool AllowUnsecure { get; set; }


		public bool AuthenticationRequired { get; set; }

		/// <summary>
		/// Only the user name is checked here; ValidateCredentialsPresented also requires Password
		/// before AUTH PLAIN is tried.
		/// </summary>
		public override bool IsCredentialAvailable => UserName != null;

		public SmtpClient()
		{
			LocalHostName = "localhost";
			AddHandler<ConnectionReadyEvent>(ProcessConnectionReady);
			AddHandler<ReceiveEvent>(ProcessReceive);
			AddHandler<ResponseReceivedEvent>(ProcessResponseReceived);
			AddHandler<SecurityEnabledEvent>(ProcessSecurityEnabled);
			AddHandler<SubmitMessageEvent>(ProcessSubmitMessage);
			AddHandler<InitiateAuthenticationEvent>(ProcessInitiateAuthentication);
			AddHandler<SentEvent>(ProcessSent);
		}


		public void Connect()
		{
			// Blocks the caller until the queued ConnectEvent is completed; entering Ready calls
			// CompleteConnectWaiter with no error.
			QueueEvent(new ConnectEvent()).WaitAndValidate();
		}


		public void Submit(Stream mimecontent, SmtpMessageParameters parameters)
		{
			parameters = ValidateMessageParameters(parameters);
			// Returns only after the message has left the active states: back to Ready after the
			// reply to the end of data, or into an error state.
			QueueEvent(new SubmitMessageEvent(mimecontent, parameters)).WaitAndValidate();
		}


		protected override void CheckServerCertificate(object argument)
		{
			// The server certificate must chain to a root the platform accepts and match the host name.
			var certificate = (X509Certificate)argument;
			if (certificate == null)
			{
				throw new SmtpClientException("E2765-14: SMTP server presented no certificate.");
			}
			using (var server = new X509Certificate2(certificate))
			using (var chain = new X509Chain())
			{
				// Revocation status is not checked; chain building looks only at the chain and its
				// root.
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				if (!chain.Build(server))
				{
					throw new SmtpClientException("E2765-15: SMTP server certificate could not be validated.");
				}
				// A chain that builds is not enough on its own; the certificate must also match
				// HostName, the host the client was told to reach.
				if (!server.MatchesHostname(HostName))
				{
					throw new SmtpClientException("E2765-16: SMTP server certificate does not match host name [" + HostName + "].");
				}
			}
		}


		// Common state-entry handling:
		protected override void OnStateChanged(StateBase sold, StateBase snew)
		{
			// Leaving Ready for Closing only sends QUIT and returns early; the server's reply then
			// arrives in Closing, where ProcessResponseReceived disconnects.
			if (sold is Ready && snew is Closing)
			{
				SendCommand("QUIT");
				return;
			}

			// A message finishes only when the machine leaves the active states, not on the step
			// from Transmission to Conclusion. For example, Conclusion to Ready completes the
			// submitter with no error, and Transmission to TerminatingAbnormally completes it with
			// the error stored on the state.
			if (sold is ActiveStateBase && !(snew is ActiveStateBase))
			{
				var old = (ActiveStateBase)sold;
				old.E.Complete(old.Error);
			}

			base.OnStateChanged(sold, snew);

			if (snew is ReadPrompt)
			{
				ReadBegin();
			}
			else if (snew is InquiryCapabilities)
			{
				// Cleared so that the EHLO sent after STARTTLS replaces the list from the
				// plain-text EHLO instead of adding to it.
				Capabilities.Clear();
				SendCommand("EHLO " + LocalHostName);
			}
			else if (snew is EnableSecurity)
			{
				SendCommand("STARTTLS");
			}
			else if (snew is AuthenticateUser)
			{
				SendCommand("AUTH PLAIN");
			}
			else if (snew is AuthenticatePassword)
			{
				SendCommand(ConstructPlainAuthentication());

			}
			else if (snew is Ready)
			{
				// Returns at once because Ready sends nothing; it waits for the next
				// SubmitMessageEvent.
				CompleteConnectWaiter(null);
				return;
			}
			else if (snew is Submission)
			{
				ContinueSubmission((Submission)snew);
			}
			else if (snew is Transmission)
			{
				StartTransmission((Transmission)snew);
			}
		}


		protected override void ProcessInitiateAuthentication(InitiateAuthenticationEvent e)
		{
			if (ValidateCredentialsPresented())
			{
				// PLAIN is the only method implemented; the entry name depends on how Capabilities
				// is filled.
				if (Capabilities.Contains("AUTH-PLAIN"))
				{
					SetState(new AuthenticateUser());
				}
				else
				{
					// With credentials present but no shared method, the client carries on without
					// logging in, unless AuthenticationRequired is set.
					if (AuthenticationRequired)
					{
						TriggerError("E2251-35: authentication failed.");
						return;
					}
					Warning("W2251-36: SMTP client, server does not support any shared authentication method, skip authentication; supported methods (" + Capabilities.Where(c => c.StartsWith("AUTH-", StringComparison.InvariantCultureIgnoreCase)).ToSeparatorList() + ")");

					SetState(new Ready());
				}
			}
			else if (AuthenticationRequired)
			{
				TriggerError("E2581-13: SMTP client was missing credentials.");
			}
			else
			{
				SetState(new Ready());
			}
		}



		protected override void ProcessSubmitMessage(SubmitMessageEvent e)
		{
			Exception error = null;
			bool submitted = false;
			try
			{
				if (State is Ready)
				{
					SetState(new Implementation.SmtpClient00Abstract.Submission(e));
					submitted = true;
				}
				else
				{
					throw new InvalidOperationException("E2209-04: SMTP client unable to send message in state [" + State + "].");
				}
			}
			catch(Exception ex)
			{
				error = ex;
			}
			// On success the event is not completed here; OnStateChanged completes it when the
			// message leaves the active states.
			if (!submitted)
			{
				e.Complete(error);
			}
		}


		void ProcessSecurityEnabled(SecurityEnabledEvent e)
		{
			if (State is EnableSecurity)
			{
				SetState(new InquiryCapabilities());
			}
			else ReportUnhandledEvent(e);
		}


		void ProcessResponseReceived(ResponseReceivedEvent e)
		{
			if (State is ReadPrompt)
			{
				// The greeting must be 220; any other code raises an error before EHLO is sent.
				if (e.Status == 220)
				{
					SetState(new InquiryCapabilities());
				}
				else
				{
					TriggerError("E2658-13: SMTP client initial status " + e.Status + ", expected 220:\n" + ResponseText);
				}
			}
			else if (State is InquiryCapabilities)
			{
				// A 220 in this state is ignored, and the client keeps waiting for the reply to
				// EHLO.
				if (e.Status == 220)
				{
				}
				else if (e.Status == 250)
				{
					// Before TLS, the client upgrades when the server offers STARTTLS; without
					// that offer it goes on unsecured only if AllowUnsecure is set.
					if (!IsSecure)
					{
						if (Capabilities.Contains("STARTTLS"))
						{
							SetState(new EnableSecurity());
						}
						else if (AllowUnsecure)
						{
							// Authentication starts as a queued event, which is handled after the
							// current one returns.
							QueueEvent(new InitiateAuthenticationEvent());
						}
						else
						{
							TriggerError("E2658-11: SMTP server does not support STARTTLS, according to EHLO response.");
						}
					}
					else
					{
						QueueEvent(new InitiateAuthenticationEvent());
					}
				}
				else
				{
					TriggerError("E2658-12: SMTP server response to EHLO status " + e.Status + ", expected 250.");
				}
			}
			else if (State is EnableSecurity)
			{
				if (e.Status == 220)
				{
					// After a 220 the TLS handshake starts through SwitchToSecureEvent;
					// SecurityEnabledEvent then leads to a fresh EHLO.
					QueueEvent(new SwitchToSecureEvent());
				}
				else
				{
					TriggerError("E2765-12: SMTP response STARTTLS status " + e.Status + ", expected 220.");
				}
			}
			else if (State is Authentication)
			{
				try { OnAuthenticationResponse(e); }
				catch (Exception ex) { TriggerError(ex); }
			}
			else if (State is Submission)
			{
				var submission = (Submission)State;
				// Each 250 to MAIL FROM or RCPT TO sends the next command; 354 answers DATA and
				// starts the body.
				if (e.Status == 250)
				{
					ContinueSubmission(submission);
				}
				else if (e.Status == 354)
				{
					SetState(new Transmission(submission));
				}
				else
				{
					TriggerError(new SmtpClientServerStatusException(e.Status, e.Remainder));
				}
			}
			else if (State is Conclusion)
			{
				if (e.Status == 250)
				{
					SetState(new Ready());
				}
				else
				{
					TriggerError(new SmtpClientServerStatusException(e.Status, e.Remainder));
				}
			}
			else if (State is Closing)
			{
				// Any reply in Closing, which is the reply to QUIT, ends the connection.
				Disconnect();
			}
			else ReportUnhandledEvent(e);
		}


		void ProcessConnectionReady(ConnectionReadyEvent e)
		{
			if (State is Connected)
			{
				SetState(new ReadPrompt());
			}
			else ReportUnhandledEvent(e);
		}


		void ProcessSent(SentEvent e)
		{
			if (State is Transmission)
			{
				StartTransmission((Transmission)State);
			}
			else ReportUnhandledEvent(e);
		}


		protected override void ProcessError(ErrorEvent e)
		{
			// An error while already terminating is only reported and changes no state.
			if (State is TerminatingAbnormally)
			{
				ReportUnhandledEvent(e);
			}
			else
			{
				if (State is ActiveStateBase)
				{
					var error = e.Error;
					// An IO error ends the connection, and so does any error while the data is sent,
					// as the server stays in DATA mode. Any other error fails only the current message
					// and returns the client to Ready; in Submission only after RSET has ended the
					// server's transaction and its reply has come, as in Conclusion.
					if (error is IOException || State is Transmission)
					{
						((ActiveStateBase)State).SetError(error);
						// Leaving the active states here completes the submitter with the error
						// just stored on the current state.
						SetState(new TerminatingAbnormally(error));
					}
					else
					{
						Warning("E2209-02: SMTP message transmission error [" + error.GetType().Name + "] in state [" + State + "]:", error);
						((ActiveStateBase)State).SetError(error);
						// Submission to Conclusion keeps the message active, so the submitter is
						// not completed yet; the 250 reply to RSET moves Conclusion to Ready, and
						// that step completes it with the stored error.
						if (State is Submission)
						{
							var reset = new Conclusion((Submission)State);
							reset.SetError(error);
							SetState(reset);
							// RSET goes out after the state change, so its reply is handled as a
							// Conclusion reply.
							SendCommand("RSET");
						}
						else SetState(new Ready());
					}
				}
				else
				{
					base.ProcessError(e);
				}
			}
		}


		/// <summary>
		/// PLAIN takes two steps: a 334 to AUTH PLAIN sends the encoded credentials, and a 235 to
		/// those means the login succeeded and the client is Ready.
		/// </summary>
		protected virtual void OnAuthenticationResponse(ResponseReceivedEvent e)
		{
			if (State is AuthenticateUser)
			{
				if (e.Status == 334)
				{
					SetState(new AuthenticatePassword());
				}
				else
				{
					TriggerError("E2765-09: SMTP response AUTH status " + e.Status + ", expected 334.");
				}
			}
			else if (State is AuthenticatePassword)
			{
				if (e.Status == 235)
				{
					SetState(new Ready());
				}
				else
				{
					TriggerError("E2251-35: authentication failed.");
				}
			}
			else TriggerError("E2765-08: SMTP authentication not supported in state [" + State + "].");
		}


		void ContinueSubmission(Submission state)
		{
			var message = state.E.Parameters;
			// Worked case with two recipients: MAIL FROM sets Index to 0; after each 250, RCPT TO
			// goes out for recipient 0 (Index becomes 1), then for recipient 1 (Index becomes 2),
			// and then DATA. With null Recipients, DATA follows MAIL FROM directly.
			if (state.Index < 0)
			{
				SendCommand("MAIL FROM: " + QuoteEmailAddress(message.Sender));
				state.Index++;
			}
			else if (message.Recipients != null && state.Index < message.Recipients.Length)
			{
				SendCommand("RCPT TO: " + QuoteEmailAddress(message.Recipients[state.Index]));
				state.Index++;
			}
			else
			{
				SendCommand("DATA");
			}
		}


		void StartTransmission(Transmission snew)
		{
			var content = snew.E.Content;
			var buffer = snew.Buffer;
			// Called on entering Transmission and again on each SentEvent; a read that returns 0
			// marks the end of the content.
			var count = content.Read(buffer, 0, buffer.Length);
			if (0 < count)
			{
				SendEscapeDot(ref snew.state, buffer, 0, count);
			}
			else
			{
				SetState(new Conclusion(snew));
				// Closes the body with a line break and a lone dot; the reply to it arrives in
				// Conclusion.
				SendCommand("\r\n.");
			}
		}


		/// <summary>
		/// Sends one chunk of the body and doubles each dot that begins a line, so the server does
		/// not read it as the end of data. A line-starting dot is sent once on its own and then
		/// again as the first byte of the next run, because txt is left pointing at it. For a\r\n.b
		/// with state 0: a sets 2, CR sets 1, LF sets 0, the dot flushes a\r\n and sends a dot, and
		/// the final flush sends .b, so the wire gets a\r\n..b.
		/// </summary>
		void SendEscapeDot(
			ref int state,
			byte[] buffer,
			int offset,
			int length)
		{
			// MIME-SMTP conversion is defined in RFC 5321 Sec. 4.5.2
			int pos, txt;
			int end = offset + length;
			// indicates start of text sequence that may contain a dot in the list
			txt = pos = offset;
			for (; pos < end; pos++)
			{
				var ch = (char)buffer[pos];

				if (state == 0)
				{
					if (ch == '.')
					{
						if (txt < pos)
						{
							SendData(buffer, txt, pos - txt);
						}
						SendData(buffer, pos, 1);
						txt = pos; // buffered the dot
						state = 2;
					}
					else if (ch == '\r')
					{
						state = 1;
					}
					else if (ch == '\n')
					{
						// A bare LF also counts as a line end.
						state = 0;
					}
					else
					{
						state = 2;
					}
				}
				else if (1 == state)
				{
					// A line ends only when CR is followed by LF; CR followed by anything else
					// leaves the client inside the line.
					if (ch == '\n')
					{ 
						state = 0;
					}
					else
					{
						state = 2;
					}
				}
				else if (2 == state)
				{
					if (ch == '\r')
					{
						state = 1;
					}
				}
			}
			// Flushes the rest of the chunk, including a dot that was just sent once, so that dot
			// goes out a second time.
			if (txt < pos)
			{
				SendData(buffer, txt, pos - txt);
			}
		}


		/// <summary>
		/// Builds the PLAIN response from the user name as both authorization and login identity,
		/// then the password, with zero bytes between them, all Base64 encoded. For user a and
		/// password b, the bytes 61 00 61 00 62 give YQBhAGI=.
		/// </summary>
		string ConstructPlainAuthentication()
		{
			var data = new MemoryStream();
			data.Write(Encoding.UTF8.GetBytes(UserName));
			data.WriteByte(0x00);
			data.Write(Encoding.UTF8.GetBytes(UserName));
			data.WriteByte(0x00);
			data.Write(Encoding.UTF8.GetBytes(Password));
			return Convert.ToBase64String(data.ToArray());
		}

		private bool ValidateCredentialsPresented()
		{
			return UserName != null && Password != null;
		}

		string QuoteEmailAddress(MimeMailAddress address)
		{
			var text = address.Address;
			if (text != null)
			{
				// Removing CR and LF keeps an address from splitting the command line; a null
				// address yields <>.
				text = text.Replace("\r", "").Replace("\n", "");
			}
			return "<" + text + ">";
		}

	}


	public class SmtpClientException : Exception
	{
		public SmtpClientException(string message, Exception inner = null) : base(message, inner) { }
	}


	public class SmtpConnectException : AggregateException
	{
		public SmtpConnectException(string message, IEnumerable<Exception> inner) : base(message, inner) { }

	}


	public class SmtpClientServerStatusException : SmtpClientException
	{
		public int Status
		{
			get;
		}

		/// <summary>
		/// For status 550 the message reads E4088-06: SMTP-550: status unsuccessful:, followed by
		/// the server's text.
		/// </summary>
		public SmtpClientServerStatusException(int status, string message) : base("E4088-06: SMTP-" + status + ": status unsuccessful: " + message)
		{
			Status = status;
		}
	}


	public class SmtpMessageParameters
	{
		public MimeMailAddress          Sender;

		public MimeMailAddress[]      Recipients;

	}
}
