using Communication.Exceptions;
using Communication.Server.HTTP.Abstract;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Communication.Server.HTTP.Readers
{
    /// <summary>
    /// Reads an incoming HTTP header byte by byte.  Once the header is
    /// complete, the caller hands over a content reader with StartContent,
    /// and the following bytes are passed to it until it is completed.
    /// The Caller is almost completely responsible for correctly calling
    /// in sequence and handling all boundary cases.
    ///
    /// Expected Call Sequence:
    /// 1.  Caller calls HttpHeaderReader.ReadBytes(buffer,offset,count) as many
    ///     times as it needs to parse all of "count" bytes in the buffer.
    ///     The value of the return from ReadBytes is the count of bytes that
    ///     were consumed.  The "uneaten" balance of bytes is to be provided
    ///     in the next call.
    /// 2.  When the header is complete, the caller calls StartContent with
    ///     a content reader.
    /// 3.  EndContent and Finish bring the reader back to its initial state,
    ///     in readiness for a new header.
    /// </summary>
    public abstract class HttpHeaderReader : IDisposable
    {
        public const bool StrictChecking = false;
        private enum State
        {
            initial,
            header,
            content,
            contentready,
            headercomplete,
            finished,
        }
        /// <summary>
        /// Header lines after the first, in arrival order; the first line goes to ProcessFirstLine,
        /// which subclasses may keep elsewhere.
        /// </summary>
        public IEnumerable<string> HeaderLines => _headerlines;
        public bool IsContentReady => _state == State.contentready;
        public bool IsHeaderComplete => _state == State.headercomplete;
        /// <summary>
        /// True while more input bytes are wanted: before and during the header, and while the
        /// content reader is not completed.
        /// </summary>
        public bool IsReadPending =>
            _state == State.initial
            || _state == State.header
            || _state == State.content ;
        public string HeaderText => _headertext.ToString();
        public object DebugState => _state;
        private readonly MemoryStream _stream;
        private readonly StringBuilder _headertext;
        private readonly byte[] _headerLine;
        private readonly List<string> _headerlines;
        private       State _state;
        private bool         LineFeedPending;
        private       int          _headerPosition;
        private       int          _headerindex;
        public HttpHeaderReader()
        {
            _stream = new MemoryStream();
            _headertext = new StringBuilder();
            _headerLine = new byte[HttpContextLocal.HeaderLineMaximumBytes];
            _headerlines =new List<string>();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool p)
        {
            _stream?.Dispose();
        }
        private HttpContentReader _contentreader;
        /// <summary>
        /// Returns how many bytes were consumed, which can be fewer than "bytes" once the header
        /// completes; the caller passes the rest after StartContent.
        /// </summary>
        public int ReadBytes(byte[] buffer,int offset,int bytes)
        {
            bool goagain = true;
            int     observer = offset;
            int     limit = offset + bytes;
            // The first byte moves the reader out of initial, so a reader left in finished
            // consumes nothing until Finish is called.
            if ( _state == State.initial )
                SetState(State.header);
            for (;offset < limit && goagain ; )
            {
                switch (_state)
                {
                    case State.header:
                        ProcessHeaderByte(buffer[offset++]);
                        break;
                    case State.content:
                        // The content reader moves offset itself through the ref and may take any
                        // part of the remaining bytes.
                        _contentreader.ProcessData(buffer,ref offset, limit - offset);
                        if (_contentreader.IsCompleted)
                        {
                            SetState(State.contentready);
                        }
                        break;
                    case State.headercomplete:
                    default:
                        goagain = false;
                        break;
                }
                // observer is the offset at entry, so this throws only when a whole call consumed
                // nothing while still in a reading state, which would otherwise loop the caller
                // forever.
                if (goagain && observer == offset)
                    throw new HttpHeaderFormatException(
                        "E2520-18: HTTP input data "
                        + (limit - offset).ToString()
                        + " bytes was not processed in state ["
                        + _state.ToString() + "] position "
                        + offset.ToString()
                        + ", closing connection.");
            }
            // For example, offset 10 and 40 bytes where the blank line ends at byte 25 returns 16.
            return offset - observer;
        }
        /// <summary>
        /// Only valid straight after the blank line that ends the header; any other state throws.
        /// </summary>
        public void StartContent(HttpContentReader reader)
        {
            if (_state != State.headercomplete)
                throw new InvalidOperationException("start content required header state.");
            _contentreader = reader;
            SetState(State.content);
        }
        /// <summary>
        /// Called in any other state it does nothing, so Finish will not reset either.
        /// </summary>
        public void EndContent()
        {
            switch (_state)
            {
                case State.contentready:
                case State.headercomplete:
                    SetState(State.finished);
                    break;
            }
        }
        public void Finish()
        {
            if (_state == State.finished)
                SetState(State.initial);
        }
        /// <summary>
        /// CR (13) and LF (10); CR only marks a pending line end, and LF both ends the line and
        /// clears the mark.
        /// </summary>
        const byte crChar = 13, lfChar = 10;
        private void ProcessHeaderByte(uint c)
        {
            if (c == crChar)
            {
                // Two CRs in a row without an LF between them are rejected as a format error.
                if (LineFeedPending)
                    throw new HttpHeaderFormatException(1);
                LineFeedPending = true;
            }
            else if (c == lfChar)
            {
                LineFeedPending = false;
                // Bytes are gathered raw and decoded as UTF-8 only at LF, so a multi-byte
                // character split across ReadBytes calls still decodes whole.
                var line = Encoding.UTF8.GetString(_headerLine,0,_headerPosition);
                _headerPosition = 0;
                _headertext.AppendLine(line);
                bool isempty = line.Length == 0;
                // CrLfCrLf terminates the header, Crlf will not.
                if (_headerindex++ == 0)
                {
                    // First line always exists, but cannot be empty.
                    if (isempty)
                        throw new HttpHeaderFormatException(3);
                    ProcessFirstLine(line);
                }
                else
                {
                    // An empty line after the first ends the header; the state change stops
                    // ReadBytes before the next byte, leaving any body bytes for the content
                    // reader.
                    if (isempty)
                        SetState(State.headercomplete);
                    else
                        ProcessSubsequentLine(line);
                }
            }
            else if(_headerPosition < _headerLine.Length)
                _headerLine[_headerPosition++] = (byte) c;
            else
                throw new HttpHeaderFormatException(4);
        }
        protected virtual void ProcessFirstLine(string line)
        {
            ProcessSubsequentLine(line);
        }
        protected virtual void ProcessSubsequentLine(string line)
        {
            _headerlines.Add(line);
        }
        private void SetState(State state)
        {
            // EnterInitial runs only on a real change into initial, so setting initial twice
            // clears once.
            if (_state != state )
            {
                _state = state;
                if (_state == State.initial)
                    EnterInitial();
            }
        }
        protected virtual void EnterInitial()
        {
            _headerlines.Clear();
            _headertext.Clear();
            _headerPosition = 0;
            _headerindex = 0;
            LineFeedPending = false;
            _contentreader = null;
        }
    }
}
