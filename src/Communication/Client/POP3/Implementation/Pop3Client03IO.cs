/*
 * Drives the asynchronous stream I/O of the POP3 client and turns server responses into state
 * transitions. Stream callbacks only queue events, so EndRead, EndWrite and all parsing run in the
 * handlers on the client's event queue. A completed write queues a SendEvent, which starts a read
 * in the states that await a reply. Received bytes go into the CommandBuffer, are split into
 * lines, and each line is routed to the current state by its +OK, -ERR or data form. At most one
 * read and one write are tracked at a time.
 */
using System;
using Communication.Client.POP3.Exceptions;
using Common;

namespace Communication.Client.POP3.Implementation
{
    public abstract class Pop3Client03IO : Pop3Client02Connect
    {
        /// <summary>
        /// Holds received bytes; ReadBegin fills it and ProcessReceive drains it line by line.
        /// </summary>
        private readonly CommandBuffer _cb;
        /// <summary>
        /// Pending async operations; ReadEnd and EndWrite ignore any result that does not match
        /// these.
        /// </summary>
        private IAsyncResult _read, _write;

        protected override CommandBuffer CB => _cb;

        public Pop3Client03IO()
        {
            _cb = new CommandBuffer( );
            AddHandler<ReadCompletedEvent>(ProcessReadCompleted);
            AddHandler<WriteEvent>(ProcessWrite);
            AddHandler<WriteCompleteEvent>(ProcessWriteComplete);
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        private void ProcessReadCompleted(ReadCompletedEvent e)
        {
            // Reads that finish after the client has reached Final are dropped without calling
            // EndRead.
            if (State is Final)
                return;
            ReadEnd(e.AR);
        }

        protected override void ProcessSend(SendEvent e)
        {
            // Each state that sends and then awaits a server reply starts a read here; if a read
            // is already pending, ReadBegin does nothing.
            if (State is Authenticate)
                ReadBegin( );
            else if (State is Command)
                ReadBegin( );
            else if (State is RequestSecuritySwitch)
                ReadBegin( );
            else if (State is Quitting)
                ReadBegin( );
            else
                ReportUnhandledEvent(e);
        }

        protected override void ProcessWrite(WriteEvent e)
        {
            if (State is Final)
                return;
            WriteBegin(e);
        }

        private void ProcessWriteComplete(WriteCompleteEvent e)
        {
            // A matched, successful write leads on to reading the reply; a stale or failed write
            // is reported as unhandled, and a failed one has already queued an ErrorEvent.
            if (EndWrite(e.AR))
                QueueEvent(new SendEvent( ));
            else
                ReportUnhandledEvent(e);
        }

        protected sealed override void ProcessReceive(ReceiveEvent e)
        {
            while (CB.DataAvailable)
            {
                string line;

                // In the message content state, the state consumes buffered data itself through
                // TrySatisfy, so line splitting stops; a null line means no complete line is
                // buffered yet.
                if (State is MessageContent A)
                {
                    A.TrySatisfy( );
                    break;
                }
                else if ((line = CB.ReadLine( )) is not null)
                {
                    TraceReceive(line);
                    ReceiveResponseLine(line);
                }
                else
                    break;
            }
            // Reading restarts only if the resulting state still expects data.
            ContinueReadingWhenNeeded( );
        }

        protected void ContinueReadingWhenNeeded()
        {
            if (ShouldContinueReading( ))
                ReadBegin( );
        }

        protected override void ReadBegin()
        {
            // Starts a read only when none is pending and the buffer reports free space, given as
            // offset i and length n.
            if (_read is null && _cb.GetBuffer(out int i, out int n))
                _read = ActiveStream.BeginRead(_cb.Buffer, i, n, ReadComplete, null);
        }

        private void ReadComplete(IAsyncResult ar)
        {
            QueueEvent(new ReadCompletedEvent(ar));
        }

        private void ReadEnd(IAsyncResult ar)
        {
            if (ar != _read)
            {
                Warning("E2210-02: received unexpected [IAsyncResult] in [EndRead].");
                return;
            }
            // Cleared before EndRead so that the handlers of the queued events can start the next
            // read.
            _read = null;
            int count;
            try
            {
                // A positive count commits that many bytes and triggers parsing; zero means the
                // peer closed the stream.
                switch (count = ActiveStream.EndRead(ar))
                {
                    case > 0:
                        _cb.CommitBytes(count);
                        QueueEvent(new ReceiveEvent( ));
                        return;
                    default:
                        QueueEvent(new ConnectionClosedEvent( ));
                        return;
                }
            }
            catch (Exception e)
            {
                Warning("E2210-03: I/O problem in [ReadEnd]:\n" + e.ToSummaryString( ));
                QueueEvent(new ErrorEvent(e));
            }
        }

        private bool ShouldContinueReading()
        {
            return State is IReceiveIndicator I && I.ExpectingData;
        }

        private void ReceiveResponseLine(string line)
        {
            // The status prefix is cut off and leading spaces are trimmed, so "+OK 2 320" passes
            // "2 320" and "-ERR bad" passes "bad".
            if (line.StartsWith("+OK"))
                ReceiveSuccessResponse(line[3..].TrimStart( ));
            else if (line.StartsWith("-ERR"))
                ReceiveErrorResponse(line[4..].TrimStart( ));
            else if (State is IReceiveData I)
            {
                // Multi-line data goes to the state, and OnData returning true ends the command.
                if (I.OnData(line))
                    QueueEvent(new CommandCompletedEvent( ));
            }
            else if (State is MessageContent)
                throw new InvalidOperationException( );
            else
                Log.Warning("[{0}] response was not processed in state [{1}]: {2}", this, State, line);
        }

        private void ReceiveErrorResponse(string message)
        {
            // An error during authentication fails the whole client, while an error on a command
            // fails only that command, through OnError.
            if (State is Authenticate)
                SetState(new Failed(new Pop3ClientException("E2204-19: authentication error: " + message)));
            else if (State is Command Z)
            {
                Warning("W2210-24: POP3 command [" + Z?.ToString() + "] failed.");
                Z.OnError(new Exception(message));
            }
            else
                Log.Error("[{0}] error response: {1}", this, message);
        }

        private void ReceiveSuccessResponse(string message)
        {
            // The greeting leads to a capability request when the connection is not yet secure,
            // and otherwise straight to user authentication.
            if (State is ReadPrompt)
            {
                if (IsSecure == false)
                    SetState(new RequestCapabilities( ));
                else
                    SetState(new AuthenticateUser( ));
            }
            else if (State is RequestCapabilities)
            {
                // Drop these responses ...
            }
            else if (State is RequestSecuritySwitch)
            {
                SetState(new SecurityUpgrading( ));
                QueueEvent(new SwitchToSecureEvent( ));
            }
            else if (State is AuthenticateUser)
                SetState(new AuthenticatePassword( ));
            else if (State is AuthenticatePassword)
                SetState(new Ready( ));
            else if (State is Command C)
            {
                // OnSuccess decides whether the command is finished; false keeps the client in the
                // Command state.
                if (C.OnSuccess(Client, message))
                    CommandComplete( );
            }
            else if (State is Quitting)
                QueueEvent(new CloseEvent( ));
            else
                Log.Warning("[{0}] state [{1}] success of what? {2}", this, State, message);
        }

        private void WriteBegin(WriteEvent e)
        {
            // Writes e.Count bytes from the start of e.Buffer and remembers the operation for
            // EndWrite.
            _write = ActiveStream.BeginWrite(e.Buffer, 0, e.Count, WriteComplete, null);
        }

        private void WriteComplete(IAsyncResult ar)
        {
            QueueEvent(new WriteCompleteEvent(ar));
        }

        private bool EndWrite(IAsyncResult ar)
        {
            // Only the tracked write is ended; an exception from EndWrite becomes an ErrorEvent
            // and a false result.
            if (ar == _write)
            {   _write = null;
                try
                {
                    ActiveStream.EndWrite(ar);
                    return true;
                }
                catch (Exception e)
                {   QueueEvent(new ErrorEvent(e));
                }
            }
            return false;
        }
    }
}
