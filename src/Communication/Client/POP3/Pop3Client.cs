using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Communication.Client.POP3.Abstract;
using Communication.Client.POP3.Implementation;

namespace Communication.Client.POP3
{
    /// <summary>
    ///   A POP3 mail client that uses the RFC1939 spec.
    /// </summary>
    public partial class Pop3Client : Pop3Client0Z
    {
        private readonly byte[] _buffer;
        private readonly Queue<WaitableEvent> _closewaiters;

        protected override Pop3Client Client => this;

        public override string HostName { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// All work runs through queued events handled here; the public methods only queue an event
        /// and block until the state machine completes it.
        /// </summary>
        public Pop3Client()
        {
            _buffer = new byte[256];
            _closewaiters = new Queue<WaitableEvent>();

            AddHandler<ConnectionReadyEvent>(ProcessConnectionReady);
            AddHandler<SecurityChangedEvent>(ProcessSecurityChanged);
            AddHandler<CloseEvent>(ProcessClose);
            AddHandler<CommandCompletedEvent>(ProcessCommandCompleted);
            AddHandler<GetHeadersEvent>(ProcessGetHeaders);
            AddHandler<GetMessageEvent>(ProcessGetMessage);
            AddHandler<ReadContentEvent>(ProcessReadContent);
            AddHandler<DeleteMessageEvent>(ProcessDelete);
            AddHandler<QuitEvent>(ProcessQuit);
        }

        /// <summary>
        ///   The client has no Open() method because you cannot request a connection w/o
        ///   also requesting authentication; therefore, there is no useful client state 
        ///   in which it could be interested w/o also connecting to the server. To that end, 
        ///   it makes more sense to combine connecting and authenticing into a single public 
        ///   method Connect(), which must be called by the library user before any other 
        ///   method.
        /// </summary>
        public void Connect()
        {
            // The connect event completes without an error when the client reaches Ready, or with
            // the Failed state's error.
            WaitableEventExtensions.WaitAndValidate(QueueEvent(new ConnectEvent()));
        }

        /// <summary>
        ///   Requests email headers from the server.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Pop3MessageHeader> GetHeaders()
        {
            // Request headers.
            GetHeadersEvent e;
            // The error is read from the event after the wait, so it can be wrapped with a
            // POP3-specific message.
            QueueEvent(e = new GetHeadersEvent()).Wait();
            if (e.Error != null)
                throw new ApplicationException("Failed to receive headers from POP3 server.", e.Error);
            return e.Result;
        }

        /// <summary>
        ///   Requests an email message from the server.
        /// </summary>
        /// <param name="header"></param>
        /// <returns></returns>
        public Stream GetMessage(Pop3MessageHeader header)
        {
            // Request message.
            GetMessageEvent e;
            // Only the header's Index is sent; the returned stream pulls its bytes through
            // ReadContent on this client.
            QueueEvent(e = new GetMessageEvent(header.Index)).Wait();
            if (e.Error != null)
                throw new ApplicationException($"E2210-25: POP3 failed to retrieve message from server {HostName}.", e.Error);
            return e.Result;
        }

        /// <summary>
        ///   Deletes a message from the server.
        /// </summary>
        /// <param name="header"></param>
        public void Delete(Pop3MessageHeader header)
        {
            var e = new DeleteMessageEvent(header.Index);
            QueueEvent(e).Wait();
            if (e.Error != null)
                throw new ApplicationException("POP3 delete operation failed.", e.Error);
        }

        public void Close()
        {
            QueueEvent(new QuitEvent()).Wait();
        }

        private void ProcessSecurityChanged(SecurityChangedEvent e)
        {
            // After the TLS switch, capabilities are requested again over the secured connection.
            // IsSecure is then true, so STLS is not sent a second time.
            if (State is SecurityUpgrading)
            {
                SetState(new RequestCapabilities());
                return;
            }
            ReportUnhandledEvent(e);
        }

        private void ProcessConnectionReady(ConnectionReadyEvent e)
        {
            // This event is significant only while we are awaiting the connection.
            if (State is Connected)
            {
                // The state is set before reading begins so the server greeting is handled as the
                // prompt.
                SetState(new ReadPrompt());
                // It is only upon entering the next state that the server communication process actually begins.
                ReadBegin();
                return;
            }
            ReportUnhandledEvent(e);
        }

        private void ProcessReadContent(ReadContentEvent e)
        {
            try
            {
                if (State is MessageContent mc)
                {
                    mc.SatisfyReader(e);
                    ContinueReadingWhenNeeded();
                }
                else
                    throw new InvalidOperationException($"E2586-04: POP3 cannot read content in state [{State}].");
            }
            catch(Exception ex) { e.Complete(ex); }
        }

        /// <summary>
        ///   Called when the current pending command has completed.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessCommandCompleted(CommandCompletedEvent e)
        {
            if (State is Command)
            {
                CommandComplete();
            }
            else if (State is RequestCapabilities cap)
            {
                // Switch to a secure connection when the server offers STLS:
                if (!IsSecure && cap.Items.Contains("STLS"))
                {
                    // The switch completes through SecurityChangedEvent, which is accepted only in
                    // SecurityUpgrading.
                    SendCommand("STLS");
                    SetState(new RequestSecuritySwitch());
                }
                else
                    SetState(new AuthenticateUser());
            }
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessGetMessage(GetMessageEvent e)
        {
            Exception error = null;
            bool success = false;
            try
            {
                // Allow only in ready state (complete headers received):
                if (State is Ready)
                {
                    SetState(new MessageCommand(e));
                    success = true;
                }
                else
                    throw new InvalidOperationException($"E2210-26: POP3 headers cannot be requested in state [{State}].");
            }
            catch (Exception ex) { error = ex; }
            // If successfully alerted to command-complete, then we delegate event completion.
            if (!success)
                e.Complete(error);
        }

        private void ProcessGetHeaders(GetHeadersEvent e)
        {
            try
            {
                // Allow only in ready state (complete headers received):
                if (State is Ready)
                {
                    SetState(new HeadersCommand(e));
                }
                else
                    throw new InvalidOperationException($"Headers cannot be requested in state [{State}].");
            }
            catch (Exception ex) { e.Complete(ex); }
        }

        private void ProcessDelete(DeleteMessageEvent e)
        {
            try
            {
                // Allow only in ready state (complete headers received):
                if (State is Ready)
                {
                    SetState(new DeleteCommand(e));
                }
                else
                    throw new InvalidOperationException($"Cannot delete in state [{State}].");
            }
            catch (Exception ex) { e.Complete(ex); }
        }

        /// <summary>
        ///   Primarilly, queues until cleanup is performed.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessQuit(QuitEvent e)
        {
            // A quit after cleanup completes at once.
            if (State is Final)
            {
                e.Complete(null);
                return;
            }
            // The waiter is enqueued before any state change so that Cleanup, on entering Final,
            // completes it too.
            _closewaiters.Enqueue(e);
            // From Ready, QUIT is sent. While already Quitting, the waiter only joins the queue.
            // Any other state skips QUIT and goes straight to Final.
            if (State is Ready)
            {
                SetState(new Quitting());
            }
            else if (!(State is Quitting))
            {
                SetState(new Final());
            }
        }

        private void ProcessClose(CloseEvent e)
        {
            if (State is Final)
            {
                e.Complete();
                return;
            }
            _closewaiters.Enqueue(e);
            // Unlike a quit, a close during Quitting forces Final instead of waiting for the QUIT
            // reply.
            if (State is Ready)
            {
                SetState(new Quitting());
            }
            else
            {
                SetState(new Final());
            }
        }

        private void AuthenticateBegin()
        {
            // Line breaks are removed so the value stays on one protocol line; a CR or LF would
            // end the command early and start another. A null UserName sends "USER " with nothing
            // after it.
            SendCommand("USER " + StripLineBreaks(UserName));
        }

        private void AuthenticateContinue()
        {
            SendCommand("PASS " + StripLineBreaks(Password));
        }

        private static string StripLineBreaks(string value)
        {
            return value?.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }

        private void QuitBegin()
        {
            SendCommand("QUIT");
        }

        private void SendCommand(string command)
        {
            if (ShowCommands)
            {
                string showcommand = command;
                // Only the trace is masked; the real password is still written.
                if (showcommand.StartsWith("PASS"))
                    showcommand = "PASS ??????";
                TraceSend(showcommand);
            }
            // POP3 commands end with CRLF; the text is encoded as UTF-8.
            var bytes = (command + "\r\n").ToUTF8();
            QueueEvent(new WriteEvent(bytes, 0, bytes.Length));
        }

        /// <summary>
        ///   The client has just entered 'command state', corresponding to sending 
        ///   a command to the server and waiting for its response.
        /// </summary>
        /// <param name="snew"></param>
        private void CommandBegin(Command snew)
        {
            // Get command to send:
            string command = snew.GetInitialCommand();
            // A null initial command sends nothing when the state is entered.
            if (command != null)
                SendCommand(command);
        }

        protected override void CommandComplete()
        {
            SetState(new Ready());
        }

        /// <summary>
        /// The new state's entry action runs before the old state's exit, so a command is finished
        /// or failed only after Ready or Failed has completed the connect waiters.
        /// </summary>
        protected override void OnStateChanged(StateBase sold, StateBase snew)
        {
            // Enter the new state:
            // -------------------
            base.OnStateChanged(sold, snew);

            // Client has established connection to the server:
            if (snew is Connected)
            {
                QueueEvent(new ConnectionReadyEvent());
            }
            // A connection has been established, and authentication is now allowed:
            else if (snew is RequestCapabilities)
            {
                // This runs both after the greeting and again after the TLS switch.
                SendCommand("CAPA");
            }
            else if (snew is AuthenticateUser)
            {
                AuthenticateBegin();
            }
            else if (snew is AuthenticatePassword)
            {
                AuthenticateContinue();
            }
            // The client is authenticated and ready for commands:
            else if (snew is Ready ready)
            {
                CompleteConnectWaiters(null);
            }
            else if (snew is Failed failed)
            {
                CompleteConnectWaiters(failed.Error);
            }
            else if (snew is Closing)
            {
                // No-op.
            }
            else if (snew is Final)
            {
                Cleanup();
            }
            else if (snew is Command c)
            {
                CommandBegin(c);
            }
            else if (snew is MessageContent)
            {
                ReadBegin();
            }
            // The client is issuing the QUIT command:
            else if (snew is Quitting)
            {
                SendCommand("QUIT");
            }

            // Exit the old state:
            // ------------------
            // (this might result in an even being queued / firing)
            if (sold is Command)
            {
                // Finish runs only on Ready and OnError only on Failed; a Command left for any
                // other state gets neither call.
                if (snew is Ready)
                {
                    ((Command)sold).Finish();
                }
                else if (snew is Failed)
                {
                    ((Command)sold).OnError(((Failed)snew).Error);
                }
            }

            // Leaving MessageContent for any state cancels it.
            if (sold is MessageContent)
            {
                ((MessageContent)sold).Cancel();
            }
        }

        protected override void Cleanup()
        {
            base.Cleanup();
            // Every queued Quit and Close waiter is completed without an error, after the base
            // cleanup.
            CompleteWaiters(_closewaiters, null);
        }

        private void CompleteWaiters(Queue<WaitableEvent> w, Exception error)
        {
            while (w.Any())
                w.Dequeue().Complete(error);
        }

        /// <summary>
        /// This is called from Pop3ClientReadStream.Read on the caller's thread and blocks until
        /// the event is handled; it returns the byte count.
        /// </summary>
        protected override int ReadContent(Pop3ClientReadStream crs, byte[] buffer, int offset, int count)
        {
            // Queue up and wait for the read operation to complete:
            return QueueEvent(new ReadContentEvent(crs, buffer, offset, count)).WaitAndValidate().Result;
        }
    }
}
