using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Common;

namespace Communication.Client.SMTP.Implementation
{
    /// <summary>
    /// Core SMTP input(response)-output(command) processing.
    ///
    /// Core code receives and trial parses response lines and passes them on.
    /// Output is queued up and sent in an async fashion.
    ///
    /// NOTE High perf/scale would have to explore further options, such as making batches
    /// and race.
    /// </summary>

    public abstract class SmtpClient03IO : SmtpClient02Connect
    {
        #region properties

        public override ICollection<string>     Capabilities    => _capabilities;
        #endregion
        #region lifetime*

        protected SmtpClient03IO()
            {
            AddHandler((ReadCompleteEvent e)    => { ReadEnd(e.AR); });
            AddHandler((WriteEvent e)           => { ProcessWrite(e); });
            AddHandler((WriteCompleteEvent e)   => { ProcessWriteComplete(e); });
            }
        #endregion
        #region properties*

        /// <summary>Get (response) text from current response.</summary>

        protected  string             ResponseText  => _responselines.ToSeparatorList("\n");
        protected  CommandBuffer      CB            => _cb;
        #endregion
        #region event-handlers*

        protected override void ProcessWrite(WriteEvent e)
            {
            try
                {
                WriteBegin(e);
                }

            catch (Exception ex)
                {
                QueueEvent(new ErrorEvent(ex));
                }
            }

        void ProcessWriteComplete(WriteCompleteEvent e)
            {
            if (WriteEnd(e.AR))
                {
                if (State is INotifyWriteCompletionRequested)
                    QueueEvent(new SentEvent());    // allow high levels to know they can send more

                // After a write with nothing left to send, the client turns to reading, except in
                // Transmission, where writes continue.
                if (!IsSendPending && !(State is Transmission)) ReadBegin();
                else if (IsSendPending) QueueEvent(new WriteEvent());
                }

            else ReportUnhandledEvent(e);
            }

        protected override void ProcessReceive(ReceiveEvent e)
            {
            var dispatched = false;

            try
                {
                // Lines are parsed until one completes a response; lines still buffered wait for
                // the next receive.
                for (; !dispatched && _cb.ReadLine() is string line;)
                    dispatched = ReceiveResponseLine(line);

                // if we received control to establish security we cannot do a read operation

                if (!(State is EnableSecurity) && !dispatched) ReadBegin();  // the read will jump into a free standing read operation
                }

            catch (Exception ex)
                {
                QueueEvent(new ErrorEvent(ex));
                }
            }
        #endregion
        #region receive

        /// <summary>Initiate read.</summary>

        protected void ReadBegin()
            {
            // our I/O processor will only operate as half-duplex regardless of the capabilities of the underlying socket (assumption): sending while reading and reading while sending are an error

            if (null == _readar && null == _writear && _cb.GetBuffer(out int offset,out int available))
                {
                TraceAPI($"BeginRead ({available})");
                _readar = ActiveStream.BeginRead(_cb.Buffer,offset,available,ReadComplete,null);
                }
            }

        void ReadComplete(IAsyncResult ar)
            {
            QueueEvent(new ReadCompleteEvent(ar));      // NOTE that the results of 'BeginRead' cannot be used as in the .NET example: ''if (0 < (read = _socket.EndReceive(ar)))' because this executes in the processing thread and is asyhchronous, and calling EndRead from here will cause you to block the thread forever!
            }

        void ReadEnd(IAsyncResult ar)
            {
            if (ar != _readar)
                {
                Warning($"W3094-03: SMTP client received unexpected [IAsyncResult] in [EndRead].",null);
                return;
                }

            try
                {
                TraceAPI("EndRead ...");

                var readlen = ActiveStream.EndRead(ar);

                // The handle is cleared right after EndRead so it is never ended twice and a new
                // read may begin.
                _readar = null;                                     // repeating 'EndRead' on the same state object will cause stream failure... proper usage erquires sending of this value with each async request

                // A zero-length read means the server closed its side, which is reported as a
                // connection-close event.
                if (0 < readlen)
                    {
                    TraceAPI($"EndRead received {readlen} bytes:\n" + HexDump.Convert(_cb.Buffer,_cb.WPosition,readlen,16));
                    _cb.CommitBytes(readlen);               // got a follow-on response

                    QueueEvent(new ReceiveEvent());         // async to process the recieved buffer contents
                    }

                else                                        // FIN sent from server
                    QueueEvent(new ConnectionClosedEvent());
                }

            catch (ObjectDisposedException)                 // may disconnect and discard stream, this is normal (ex: handle close down on abort)
                {
                }

            catch (Exception ex)
                {
                Warning($"E3099-05: SMTP client I/O in [ReadEnd] error [{ex.GetType().Name}]:",ex);
                QueueEvent(new ErrorEvent(ex));
                }
            }

        /// <summary>
        /// Parse one response line, e.g.:
        /// 250-PIPELINING
        /// 250-SIZE 52428800
        /// 250-VRFY
        /// 250-ETRN
        /// 250-STARTTLS
        /// 250-AUTH LOGIN PLAIN XOAUTH2
        /// 250-AUTH=LOGIN PLAIN XOAUTH2
        /// </summary>

        bool ReceiveResponseLine(string line)
            {
            // Group 2 is a space on the last line and a hyphen on continuation lines, so
            // "250-SIZE" means more lines follow.
            var parser = new Regex("^([0-9]{3})( |-)\\s*(.*)$");

            // RFC states that the error code should be in the range [200,600).
            // 250 
            // 250-AUTH LOGIN PLAIN XOAUTH2
            var match = parser.Match(line);

            if (!match.Success)
                {
                Warning($"E3099-06: SMTP received malformed response line, ignored:",line);
                return false;
                }

            var code = int.Parse(match.Groups[1].Value);
            var more = "-" == match.Groups[2].Value;
            var text = match.Groups[3].Value;

            if (ShowIO)
                Log.Information("====> {0}{1}{2}",code,more ? "-" : " ",text);

            // UGLY to support the large amount of options accepted by various ESMTP servers we used a common
            // parser, BUT need to know when it is called for.

            if (State is InquiryCapabilities)
                {
                // The first reply line is the greeting, not a capability, so it is skipped; only
                // continuation lines after it are recorded.
                if (0 < _linenumber)                  // EHLO rather than HELO indicates that we are collecting capabilitiies
                    ProcessCapabilityLine(text);
                }

            // also important to know when reading response-text is important so that
            // we apeear as a single resposne to client-code.

            else
            if (State is ReadPrompt)
                {
                if (0 == _linenumber) _responselines.Clear();
                _responselines.Add(text);
                }

            if (!more)
                {
                // The line counter resets at the end of every response, so each reply starts
                // counting at zero.
                _linenumber = 0;
                QueueEvent(new ResponseReceivedEvent(code,text));
                return true;
                }

            ++_linenumber;
            return false;
            }

        /// <summary>Grab one more capability.</summary>

        void ProcessCapabilityLine(string remainder)
            {
            var parts = remainder.Split(' ');

            // AUTH lines give one entry per mechanism; for example, "AUTH LOGIN PLAIN" adds
            // "AUTH-LOGIN" and "AUTH-PLAIN".
            if ("auth".Equals(parts[0],StringComparison.InvariantCultureIgnoreCase))
                foreach (var flag in parts.Skip(1).Select(e => $"{parts[0]}-{e}"))
                    _capabilities.Add(flag);

            else _capabilities.Add(parts[0]);
            }
        #endregion
        #region send

        /// <summary>Add a command to the SMTP client output buffer.</summary>

        protected void SendCommand(string text)
            {
            ValidateEventProcessing(true);

            var cmdbytes = (text + "\r\n").ToUTF8();                // transport encoding

            if (ShowIO)
                Log.Information("<==== {0}",text.TrimStart('\r','\n'));

            WriteToBuffer(cmdbytes,0,cmdbytes.Length);              // ready to send thru to output writer
            }

        /// <summary>Send data thru context stream, rather than intended command translation.</summary>

        protected void SendData(byte[] buffer,int offset,int count)
            {
            ValidateEventProcessing(true);

            WriteToBuffer(buffer,offset,count);
            }

        /// <summary>Send must be delayed while I/O operation is BUSY.</summary>

        void WriteToBuffer(byte[] buffer,int offset,int count)
            {
            // Only the first bytes into an empty buffer queue a WriteEvent; later bytes join the
            // same pending send.
            var firstin = _sendbuffer.Length == 0;                  // is something already trying to write to the stream?

            _sendbuffer.Write(buffer,offset,count);

            if (firstin)
                QueueEvent(new WriteEvent());
            }

        void WriteBegin(WriteEvent e)
            {
            // A write waiting on a pending read stays in the buffer until the next write event.
            if (null == _writear && null == _readar)                // mixed-mode not permitted
                {
                byte[] nextsend = _sendbuffer.ToArray();

                TraceAPI($"WriteBegin ({nextsend.Length}) ...");

                // The buffer is cleared before BeginWrite, so bytes added during the write go out
                // in the next batch.
                _sendbuffer.SetLength(0);
                _writear = ActiveStream.BeginWrite(nextsend,0,nextsend.Length,WriteComplete,null);
                }
            }

        void WriteComplete(IAsyncResult ar)
            {
            QueueEvent(new WriteCompleteEvent(ar));
            }

        bool WriteEnd(IAsyncResult ar)
            {
            var success = false;

            if (ar == _writear)
                {
                _writear = null;

                TraceAPI($"WriteEnd ...");

                try
                    {
                    ActiveStream.EndWrite(ar);

                    success = true;
                    }

                catch (Exception ex)
                    {
                    QueueEvent(new ErrorEvent(ex));
                    }
                }

            return success;
            }
        #endregion
        #region fields

        readonly CommandBuffer      _cb             = new CommandBuffer();
        readonly HashSet<string>    _capabilities   = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);            // what is support by software
        readonly List<string>       _responselines  = new List<string>();                           // reassembled  multi-line responses
        readonly MemoryStream       _sendbuffer     = new MemoryStream();                           // for performing Send operations
        IAsyncResult          _readar         = null;
        IAsyncResult          _writear        = null;
        int                   _linenumber     = 0;                                                    // which line are we doing
        #endregion
        #region properties

        bool IsSendPending => 0 < _sendbuffer.Length; // if any command to respond api asked as in queued up for execution
        #endregion
        }
    }
