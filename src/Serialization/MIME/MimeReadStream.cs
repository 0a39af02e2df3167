using Common;
using Serialization.MIME;
using Serialization.MIME.Exceptions;
using Serialization.MIME.Headers;
using Serialization.MIME.Parsers;
using Serialization.MIME.Transforms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Serialization.MIME.Implementation.ReadStream;

namespace Serialization.MIME
    {
    /// <summary>MIME read stream implementation that handles message headers and contents. This implementation has a reader property that
    /// is redetermined on each pass through, which is ok for Parse as no subparser is required to be persistent if there's more then one level
    /// (preamble, headers, contents, epilogue...).</summary>
    public class MimeReadStream: MimeReadStream0Z, IMimeParsingContext
        {
        private readonly Stack<Context>             _stack;
        private readonly Stream                     _input;
        private          int                        _rpos;
        private          int                        _wpos;
        private          long                       _gwpos;
        private          long                       _grpos;
        private          IMimeParser                _bom;
        private          int                        _buffersize;
        private          byte[]                     _buffer;
        private          int                        _rheader    = -1;
        private          int                        _wheader    = -1;
        private          EofState                   _eof        = EofState.Initial;
        private readonly Queue<InternetReadStream.MoveNextEvent>       _movers     = new Queue<InternetReadStream.MoveNextEvent>();

        private Context                     Top                                 => _stack.Count <= 0 ? null : _stack.Peek();
        private IMimeParser                 Parser                              => Top?.Parser;
        private IMimeReader                 Reader                              => Top?.Reader;
        private ContextWithBoundary         Bounds                              => _stack.OfType<ContextWithBoundary>().FirstOrDefault();
        private byte[]                      Buffer                              => AcquireBuffer();

        /// <summary>Returns the number of containers one is nested in. This also equals the number of multipart boundaries one
        /// is nested in. The value is 0 outside any containers.</summary>
        public sealed override int                  NestingLevel                => _stack.Count / 2;

        /// <summary>Gets/sets the buffer size that will be allocated once processing starts. This property can only be set before
        /// the buffer has been created. Trying to set it after that will cause an exception.</summary>
        public int                                  BufferSize                  { get => _buffersize; set => ConditionalInitBufferSize(value); }

        /// <summary>Returns the encoding for the current content. If no encoding has been specified - null is returned by this property.
        /// This property applies to all content not just plain or html text.</summary>
        public Encoding                             Encoding                    => GetEncoding();

        //=====================================================================================================================
        // FUNCTIONS/METHODS
        //
        // Constructor

        /// <summary>Creates a new instance of MimeReadStream utilizing input as its data source. Note that the input stream is
        /// not consumed (no data is taken from the stream) until processing begins.</summary>
        public MimeReadStream(Stream input) : base()
            {
            _input  = input     ?? throw new ArgumentNullException();
            _stack  = new Stack<Context>();
            _buffersize = DefaultBufferSize;
            _wpos   = 0;
            _bom    = new BomContentParser(); // This parser is in effect until it completes; it is then set to null.

            AddHandler<HeaderCompletedEvent>(ProcessHeaderCompleted);
            AddHandler<BoundaryEvent>(ProcessBoundary);
            AddHandler<HeaderBeginEvent>(ProcessHeaderBegin);
            AddHandler<EndOfInputEvent>(ProcessEndOfInput);
            }

        /// <summary>Returns "MIMER" and the stream id.</summary>
        public override String ToString()
            {
            return "MIMER(" + ID.ToString() + ")";
            }

        // State management
        //---------------------------------------------------------------------------------------------------------------------

        private void ConditionalInitBufferSize(int value)
            {
            // The buffer is created lazily on first use, after which its length is fixed, so the
            // size can no longer change.
            if (_buffer != null)
                throw new InvalidOperationException("3114-01: MIME stream cannot set buffer size once buffer was created.");
            _buffersize = value;
            }

        private Encoding GetEncoding()
            {
            return this.Top is ContentContext ? (this.Top as ContentContext).Encoding : null;
            }

        protected void PushContext(Context c)
            {
            _stack.Push(c);
            if (ShowStack)
                Log.Network("==== PUSH {0} {1,-30} {2}", _stack.Count, Parser, Reader);
            SetState(c.State);
            }

        private void PopContext()
            {
            if (_stack.Any())
                {
                if (ShowStack)
                    Log.Network("==== POP  {0} {1,-30} {2}", _stack.Count, Parser, Reader);
                _stack.Pop();
                }
            }

        //=========================================================================================================================
        // Parser Management

        /// <summary>True once the end of the input stream has been seen; true when all buffered bytes have been processed.</summary>
        private bool WasEofReceived         => _eof > EofState.Initial;
        private bool WereAllBytesProcessed  => _wpos == _rpos;

        //===============================================================================================================================
        // MimeStream overrides
        //
        // The API defines [Move] and [MoveAsync] as the interface for positioning on the next MIME item and [Read] and
        // [ReadAsync] as the interface for READING content of the current item. Those eventually dispatch to the content
        // reader installed in the current context.

        /// <summary>Reads raw bytes from the underlying input stream.</summary>
        protected override int ReadInput(byte[] buffer, int offset, int length)
            {
            return _input.Read(buffer, offset, length);
            }

        /// <summary>
        /// Pushes the context for reading the initial message header.
        /// </summary>
        protected override void OnBeginProcessing()
            {
            PushContext(new HeaderContext(this));
            }

        /// <summary>An event is received when data becomes available on the input stream. The data is fed into the current parser.
        /// </summary>
        protected override void OnDataAvailable()
            {
            FeedParser();
            }

        /// <summary>Implements move next operation by queueing the move operation while processing, or completing it with a false
        /// result otherwise.</summary>
        protected sealed override void OnMoveNext(InternetReadStream.MoveNextEvent e)
            {
            //---- Standard initialization, set the state to processing on the first Move call
            if (State is InternetStream.Initial)
                SetState(new InternetStream.Processing());

            //---- EOF processing, if all the incoming bytes were processed and the eof event was received,
            //- State is transitioned to EOF.
            if (WasEofReceived & WereAllBytesProcessed)
                SetState(new InternetStream.EndOfFile());

            // A simple, non-multipart message has only one item, so once its content is reached
            // further moves report false.
            if (State is SimpleContent)
                {
                e.Result = false;
                e.Complete(null);
                }
            else if ((State is InternetStream.Processing) && _stack.Any())
                {
                _movers.Enqueue(e);
                TrySatisfyMovers();
                }
            else
                {
                e.Result = false;
                e.Complete(null);
                }
            }

        /// <summary>Implements read content operation that reads the content of the current component of a mime message, according
        /// to the reader installed in the current context. Content is only read once all completed headers have been consumed by
        /// move operations - see <see cref="ReadHeader(Boolean)"/>.</summary>
        protected sealed override void OnReadContent(InternetStream.ReadEvent e)
            {
            Exception error = null;
            try
                {
                if (State is InternetStream.Initial)
                    throw new InvalidOperationException("E2584-10: MIME reader is not positioned at the beginning of a content item; did you forget to call [MoveNext]?");

                // Content is read only when every completed header has been consumed by a move.
                // Otherwise the read completes with no data.
                if (_rheader == _wheader)
                    {
                    if (Reader == null)
                        FeedParser();

                    if (Reader != null)
                        SatisfyReader(e);
                    }
                }
            catch (Exception ex)
                {
                error = ex;
                }
            e.Complete(error);
            }

        //==============================================================================================================================
        // Method body for processing events

        protected override void OnStateChanged(InternetStream.StateBase sold, InternetStream.StateBase snew)
            {
            base.OnStateChanged(sold, snew);

            // When a header state is installed, it should start a readout of the headers.
            if (snew is Header)
                StartHeaders();

            // Conversely when exiting a header, there is an opportunity to satisfy move calls.
            if ((sold is Header) && _movers.Any())
                ReadHeader();

            // When transitioning to a failed state, this provides an opportunity to clear out any caller that might be
            // waiting on a move, which might not be satisifed because of the transition to failed.
            if (snew is InternetStream.Failed)
                CompleteMoveWaiters(false, (snew as InternetStream.Failed).Error);
            }

        /// <summary>If the event boundary matches any of the existing boundaries - this method clears the stack to the matched
        /// boundary. For a final boundary the containing contexts are removed as well. If a boundary remains, a header begin
        /// event is queued for the next part.</summary>
        private void ProcessBoundary(BoundaryEvent e)
            {
            var ctxbound = _stack.OfType<ContextWithBoundary>()
                .Where(u => u.Match(e.Boundary)).FirstOrDefault();

            if (ctxbound == null)
                return;

            // The matched context's boundary is the bare marker, while a closing marker carries a
            // trailing "--", so a longer event string means the final boundary. For example,
            // "abc--" has length 5 against 3 for "abc", so isfinal is true.
            bool isfinal = e.Boundary.Length > ctxbound.Boundary.Length;

            // Pops every context above the matched boundary context, closing any deeper parts or
            // nested multiparts that the boundary terminates. The loop relies on ctxbound being on
            // the stack, which holds because it was found by enumerating _stack.
            while (true)
                {
                if (Object.ReferenceEquals(Top, ctxbound))
                    break;
                PopContext();
                }

            // Clears out the termination subparser
            Top.ClearBoundary();

            if (isfinal)
                {
                // Digests any data that might be sitting in the buffers because the boundary config was set after the buffer was full...
                FeedParser();

                // This now removes the containing content context as well - so that we have content and then multipart contexts pushed out.
                PopContext();
                PopContext();

                // Looks up the next enclosing boundary. A null result means the outermost
                // multipart has ended, and no further header begin event is queued.
                ctxbound = _stack.OfType<ContextWithBoundary>().FirstOrDefault();
                }

            if (ctxbound != null)
                {
                // If its the first boundbody element, it will already be initialized to be the content-context's reader, so we
                // don't want to muck any existing state. If on the other hand we're reusing an existing boundary, we want to clear
                // out any pending buffered data.
                if (ctxbound.First)
                    ctxbound.First = false;
                else
                    FeedParser();
                // Each non-final boundary is followed by the headers of the next part, so header
                // parsing is started through the event queue instead of directly.
                this.QueueEvent<HeaderBeginEvent>(new HeaderBeginEvent());
                }
            }

        /// <summary>Switches the stream state to reading headers, cause processing for the new parser to take place (which can
        /// transition right back to content if there are no header bytes available) and then tries to satisfy pending moves.</summary>
        private void ProcessHeaderBegin(HeaderBeginEvent e)
            {
            EnterHeader();

            // Consumes any data that might be lingering in the buffers because the boundary notification or stream setup didn't
            // maintain timing with data events that already occurred.
            FeedParser();

            TrySatisfyMovers();
            }

        private void ProcessHeaderCompleted(HeaderCompletedEvent e)
            {
            try
                {
                // _wheader counts completed headers, starting at -1, so the first completed header
                // makes it 0. That first header is the top-level message header and is also
                // reported through OnHeaderCompleted.
                _wheader++;

                if (_wheader == 0)
                    OnHeaderCompleted(_headers);

                // Create the content stream transform and associated encoding based on the mime parameters. Note that we take the very last
                // instance of the header that has been set.

                var ct = _headers.OfType<ContentTypeHeader>().LastOrDefault() ?? CreateDefaultContentTypeHeader();
                var ctx = ct.ContentType;

                if (ct.IsMultiPart)
                    {
                    string boundary = ct.Boundary;
                    // A multipart type without a boundary cannot be split into parts, so it is
                    // rejected and reported through the error event in the catch block.
                    if (String.IsNullOrWhiteSpace(boundary))
                        throw new MimeHeaderSemanticException("E2655-04: MIME multipart content-type specification is missing the boundary attribute.");

                    PushContext(new ContextWithBoundary(this, boundary, first:true));
                    }
                else
                    {
                    var et = _headers.OfType<ContentTransferEncodingHeader>().LastOrDefault();
                    var xfm = CreateTransform(et);
                    var enc = CreateEncoding(ct.CharSet);

                    // Content inside any multipart must watch for a boundary to know where it
                    // ends, while top-level content runs to the end of input.
                    if (Bounds != null)
                        PushContext(new NestedContentContext(this, xfm, enc));
                    else
                        PushContext(new SimpleContentContext(this, xfm, enc));
                    }

                // Gives a waiting MoveNext call the chance to complete on the header just counted.
                ReadHeader();
                }
            catch (Exception x)
                {
                // Header errors are not thrown to the caller here; they become an error event on
                // the stream's queue.
                Warning("W2655-03: MIME header error:\n" + x.ToSummaryString());
                this.QueueEvent<InternetStream.ErrorEvent>(new InternetStream.ErrorEvent(x));
                }
            }


        /// <summary>Signals the EOF state on the stream if an EOF condition was received. If the current
        /// state is header or content with a boundary, this is treated as an error.</summary>
        private void ProcessEndOfInput(EndOfInputEvent e)
            {
            // The Input state is set by PopulateBuffer when a read returns 0. Moving to Received
            // here runs this handler's work only once, even if the event is queued repeatedly.
            if (_eof == EofState.Input)
                {
                SetEOFState(EofState.Received);

                // Reaching the end of input while parsing headers or content with a boundary means the
                // message is truncated.
                if ((State is Header) || (State is BoundedContent))
                    this.QueueEvent<InternetStream.ErrorEvent>(new InternetStream.ErrorEvent(new MimeFormatException("E3114-02: MIME read stream found premature end of file.", null)));
                }
            }

        //===================================================================================================================================
        // Helpers

        private void SetEOFState(EofState snew)
            {
            if (_eof != snew)
                {
                if (ShowEvents)
                    Log.Highlight("[{0,-30}] eofin [{1,-40}] ----> [{2}]", this, _eof, snew);

                _eof = snew;
                }
            }

        private ContentTypeHeader CreateDefaultContentTypeHeader()
            {
            return new ContentTypeHeader(null, "application/octet-stream");
            }

        private Encoding CreateEncoding(String charset)
            {
            // A part without a charset parameter is decoded as US-ASCII. An unknown charset also
            // falls back to ASCII with a warning.
            charset = charset ?? "us-ascii";

            try
                {
                return Encoding.GetEncoding(charset);
                }
            catch (Exception x)
                {
                Warning($"W2642-13: MAIL reader [{this}] charset {charset.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} not supported, default to ASCII:\n" + x.ToSummaryString());
                return Encoding.ASCII;
                }
            }

        /// <summary>Based on the content transfer encoding header a transform is created (7bit and 8bit content is executed in
        /// place as pass through, and thus a null transform is returned). A warning message is written for unknown content
        /// transfer encoding settings.</summary>
        private IMimeTransferEncodingTransform CreateTransform(ContentTransferEncodingHeader teh)
            {
            if (teh != null)
                {
                switch (teh.Mechanism)
                    {
                    // 7bit and 8bit content is passed through as is, and so is unknown transfer
                    // encoding, apart from a warning.
                    case "7bit":      return null;
                    case "8bit":      return null;
                    case "base64":    return new Base64DecodeTransform();
                    case "quoted-printable": return new QuotedPrintableDecodeTransform();
                    default:
                        Log.Warning("[{0}] transfer encoding {1} is not supported.", this, teh.Mechanism.Quote(QuoteFormat.SingleQuoteEscapeDuplicate));
                        return null;
                    }
                }
            return null;
            }

        /// <summary>This method is called to try to satisfy move calls. If no completed header is available, buffered and incoming
        /// data is fed to the parser and the completed headers are checked again. If the end of input was received and all bytes
        /// were processed, an end of input event is queued.</summary>
        private void TrySatisfyMovers()
            {
            if (ReadHeader() == false)
                {
                FeedParser();
                ReadHeader();
                }

            // _grpos and _gwpos are running totals of bytes parsed and bytes read, so being equal
            // means every byte read from the input has gone through a parser or reader.
            if (WasEofReceived && (_grpos == _gwpos))
                this.QueueEvent<EndOfInputEvent>(new EndOfInputEvent());
            }

        /// <summary>Does a pending move operation if ready. If the queue of headers contains unprocessed entries - this method processes one
        /// header and completes any pending waiters. If heof is true and there has been an eof notification received - this method completes
        /// any outstanding move operations with a result of false, indicating end of stream. Otherwise no action is taken.</summary>
        private bool ReadHeader(bool heof = false)
            {
            if (_movers.Any())
                {
                // Each pending move consumes exactly one completed header. Every queued mover is
                // then completed together with true.
                if (_rheader < _wheader)
                    {
                    _rheader++;
                    CompleteMoveWaiters(true, null);
                    return true;
                    }

                if (heof)
                    {
                    if (_eof > EofState.Initial)
                        {
                        CompleteMoveWaiters(false, null);
                        return true;
                        }
                    return false;
                    }
                return false;
                }
            return false;
            }

        /// <summary>Completes any operations waiting on the 'MoveNext' notification. Each operation
        /// is taken off the queue, the result is assigned and the operation is completed.</summary>
        private void CompleteMoveWaiters(bool result, Exception error = null)
            {
            while (_movers.Any())
                {
                var n = _movers.Dequeue();
                n.Result = result;
                n.Complete(error);
                }
            }

        /// <summary>Switches to the state that allows processing of mime headers by pushing a header context.</summary>
        private void EnterHeader()
            {
            // Previous records the state that was active before the header began.
            PushContext(new HeaderContext(this) { Previous = this.State });
            SetState(new Header());
            }

        /// <summary>Addresses the buffer maintenance operations required to read data from the underlying input stream into a byte buffer that
        /// is then processed by either a byte order mark, header, or content parser. Returns true once the end of input was reached.</summary>
        private Boolean PopulateBuffer()
            {
            if (_eof > EofState.Initial)
                {
                return true;
                }
            else
                {
                // Data is read only into the free tail of the buffer. When the buffer is full,
                // nothing is read, and false is returned without signalling end of input.
                int requested = Buffer.Length - _wpos;
                if (requested > 0)                              // if buffer has room left...
                    {
                    requested = ReadInput(Buffer, _wpos, requested);
                    _wpos += requested;
                    _gwpos += requested;
                    // A zero-byte read from the input stream marks its end.
                    if (requested == 0)
                        {
                        SetEOFState(EofState.Input);            // Marks the end of the input stream
                        return true;
                        }
                    return false;
                    }
                return false;
                }
            }

        /// <summary>Manages input into the MIME parsers. If input is available, it feeds it into the buffer maintenance method and then into the parser.</summary>
        private Boolean FeedParser()
            {
            IMimeParser p;
            Boolean endofparse = true;
            // The byte order mark parser takes priority over the context stack until it finishes.
            // The loop stops when no parser is installed or the buffer is empty.
            while ((p = _bom ?? Parser) is IMimeParser)
                {
                PopulateBuffer();

                int unprocessed = _wpos - _rpos;
                if (unprocessed == 0)
                    break;

                // The parser gets every unprocessed byte and reports back in processed how many it
                // took. Returning more than it was given is treated as an error.
                int processed = unprocessed;
                bool endofstream = false;
                endofparse = p.Parse(Buffer, _rpos, ref processed);

                if (ShowIO)
                    Log.Debug("[{0}] parser {1} [{2}] processed {3} bytes {4}:\n{5}", this, _stack.Count, p, processed, endofparse ? "stop" : "continue", HexDump.Convert(Buffer, _rpos, processed, 16));

                OnMessageBodyContent(this.Buffer, _rpos, processed);

                _grpos += processed;
                // When everything was consumed, both positions reset to 0 so the whole buffer is
                // free for the next read. A partial consume leaves the rest for the next parser.
                if (processed == unprocessed)
                    _rpos = _wpos = 0;
                else if (processed < unprocessed)
                    {
                    _rpos += processed;
                    endofstream = true;
                    }
                else
                    throw new ArgumentException("E2584-15: MIME content parser [" + p + "] has returned an invalid length.");

                if (endofparse)
                    {
                    // When the byte order mark parser finishes, it is dropped and the loop
                    // continues, so the same bytes go straight on to the header parser.
                    if ((Object)p == (Object)_bom)
                        {
                        _bom = null;
                        endofstream = false;
                        continue;
                        }
                    break;
                    }
                else if (endofstream)
                    {
                    break;
                    }
                }

            return endofparse;
            }

        /// <summary>Satisfies byte copy request between the internal buffer and the user provided target read
        /// buffer. This method is called to transfer into the read buffer data which has been cached within this stream instance
        /// and is collectively maintained by the internal buffer management helpers.</summary>
        private void SatisfyReader(InternetStream.ReadEvent e)
            {
            int complete = 0;
            while (Reader is IMimeReader self)
                {
                // flush is true once end of input was reached, which tells the reader no more
                // bytes will follow the ones in the buffer.
                var flush = PopulateBuffer();
                int unconsumed = _wpos - _rpos;                                         // Byte amount of the input stream left in the buffer
                bool empty = (0 == unconsumed);                                         // Does the input stream buffer have no bytes in it?
                int available = (e.Count - complete);                                   // How much room is there in the output stream?

                bool endofstream = self.Read(Buffer, _rpos, ref unconsumed, e.Buffer, e.Offset + complete, ref available, flush);  // <----- PROCESS BOUND CONTENT 
                OnMessageBodyContent(this.Buffer, _rpos, unconsumed);                   // Pass bound content up to the event sinks

                if (ShowIO)
                    Log.Information("[{0}] reader [{1}] processed {2} bytes {3}:\n{4}", this, self.GetType().Name, unconsumed, endofstream ? "stop" : "continue", HexDump.Convert(Buffer, _rpos, unconsumed, 16));

                _rpos  += unconsumed;
                _grpos += unconsumed;

                // Moves unconsumed bytes to the front of the buffer so that PopulateBuffer has
                // room to append. For example, with _rpos at 100 and _wpos at 130, 30 bytes move
                // to offset 0 and _wpos becomes 30.
                Array.Copy(Buffer, _rpos, Buffer, 0, _wpos - _rpos);                    // Repack the buffer
                _wpos -= _rpos;
                _rpos  = 0;

                complete += available;                                                  // Move the user write-to-offset to where we left off

                // Fewer than 4 bytes of output room with nothing consumed counts as no progress,
                // so the loop stops instead of spinning.
                empty   |= ((available < 4) && (unconsumed == 0));                      // Nothing left?

                if ((e.Count == complete) | endofstream | empty)                        // If no more room in output buffer or we've read beyond user input - dump out
                    break;
                }
            e.Result = complete;
            }

        /// <summary>Manages the byte buffer - if no buffer exists, it is lazily constructed using the configured size.</summary>
        private byte[] AcquireBuffer()
            {
            if (_buffer == null)
                _buffer = new byte[_buffersize];
            return _buffer;
            }

        //==========================================================================================================================
        // IMimeParsingContext interface
        //
        // Make the collection of event based methods into calls which trigger events, so that any calls referenced
        // through the interface go through the context stack and event mechanics.

        /// <summary>Relays a parsed header to the stream.</summary>
        void IMimeParsingContext.AddHeader(string name, string value)
            {
            AddHeader(name, value);
            }

        void IMimeParsingContext.ContentCompleted(bool finalboundary)
            {
            }

        /// <summary>This function is called from the content and header parser to determine if the boundary is recognized for the chunk that's currently
        /// being parsed. If it is recognized and triggered (or final), a boundary event is queued.</summary>
        bool IMimeParsingContext.CheckBoundary(string boundary, bool trigger)
            {
            var gotcha = _stack.OfType<ContextWithBoundary>()
                .Where(e=> e.Match(boundary)).FirstOrDefault();
            
            if (gotcha != null)
                {
                // A final boundary always raises the event, even when the parser did not ask for
                // it. A match that does not trigger still returns true so the parser treats the
                // line as a boundary.
                trigger = trigger | gotcha.IsFinal(boundary);
                if (trigger)
                    this.QueueEvent<BoundaryEvent>(new BoundaryEvent(boundary));
                return true;
                }
            return false;
            }

        /// <summary>Relays notification of the completion of a MIME header to the stream.</summary>
        void IMimeParsingContext.HeaderCompleted()
            {
            this.QueueEvent<HeaderCompletedEvent>(new HeaderCompletedEvent());
            }

        /// <summary>Implements the context -> stream interface method. Queues a parsing error event on the stream.</summary>
        void IMimeParsingContext.ParsingError(Object source, Exception error)
            {
            this.QueueEvent<ParsingErrorEvent>(new ParsingErrorEvent(error));
            }

        /// <summary>Implements the context -> stream interface method. Passes on the trace output to the standard logging infrastructure.</summary>
        void IMimeParsingContext.ParsingWarning(Object source, string message)
            {
            Common.Log.Warning("{0} (from {1})", message, source);
            }

        //=========================================================================================================================
        // Definition of the Stream State Objects
        //
        // The object types defined below serve as state markers in the state automaton and do not add additional
        // functionality to the object model.

        //==========================================================================================================================
        // Nested class hierarchies: NESTED_STATES

        /// <summary>Base class for all content handling states.</summary>
        protected abstract class Content : InternetStream.Processing
            {
            }

        /// <summary>Byte order processing is that stage of a stream of content bytes that is responsible for consuming and discarding any initial
        /// byte order mark.</summary>
        protected class ByteOrderMark : InternetStream.Processing
            {
            }

        /// <summary>Header processing state.</summary>
        protected class Header: InternetStream.Processing
            {
            }

        /// <summary>Content state for a part enclosed by a multipart boundary.</summary>
        private class BoundedContent : Content
            {
            }

        /// <summary>Content state for content that is not enclosed by a multipart boundary.</summary>
        private class SimpleContent : Content
            {
            }

        //============================================================================================================================
        // Nested events classes and support functions

        /// <summary>Internal event object notifies that a new mime header begins.</summary>
        private class HeaderBeginEvent : InternetStream.InternetStreamEvent
            {
            }

        /// <summary>Internal event object notifies that a mime header has been completed and calls into the stream to process it.</summary>
        private class HeaderCompletedEvent : InternetStream.InternetStreamEvent
            {
            }

        private class BoundaryCompletedEvent : InternetStream.InternetStreamEvent
            {
            }

        /// <summary>Boundary notifications are received from the parser once a boundary has been found. The implementation then identifies
        /// the boundary using the context stack; the trailing double hyphen indicates no more content, otherwise content is parsed after the
        /// header has been processed.</summary>
        private class BoundaryEvent : InternetStream.InternetStreamEvent
            {
            public readonly String Boundary;
            public BoundaryEvent(String b)
                {
                Boundary = b;
                }
            public override string ToString()
                {
                return GetType().Name + "(" + Boundary + ")";
                }
            }

        /// <summary>Internal event object notifies that the end of the input was reached.</summary>
        private class EndOfInputEvent : InternetStream.InternetStreamEvent
            {
            }

        /// <summary>Internal event object notifies that an error occured in the payload layer.</summary>
        private class ParsingErrorEvent : InternetStream.ErrorEvent
            {
            public ParsingErrorEvent(Exception error) : base(error)
                {
                }
            }

        //===========================================================================================================================
        //
        // The context objects configure the stream object to the task of decoding a particular message
        // content item. They are managed in a context stack in the stream object.

        //=====================================================================================================================
        // Nested context classes: NESTED_STACK

        protected abstract class Context
            {
            public IMimeParser        Parser;
            public IMimeReader        Reader;
            public InternetStream.StateBase  Previous;

            public abstract InternetStream.StateBase State { get; }

            public virtual void ClearBoundary()
                {
                }
            }

        /// <summary>Byte order mark parsing context. Provides a byte order mark parser.</summary>
        private class BomContext : Context
            {
            public override InternetStream.StateBase State
                {
                get { return new ByteOrderMark(); }
                }
            public BomContext()
                {
                Parser = new BomContentParser();
                }
            }

        /// <summary>Context for parsing MIME headers. Provides a MIME header parser.</summary>
        private class HeaderContext : Context
            {
            public override InternetStream.StateBase State
                {
                get { return new Header(); }
                }

            public HeaderContext(MimeReadStream parent)
                {
                Parser = new HeaderContentParser(parent) { EnableUTF8 = parent.EnableUTF8 };
                }
            }

        private abstract class ContentContext : Context
            {
            public readonly Encoding Encoding;

            protected ContentContext(Encoding encoding)
                {
                // A null encoding leaves Encoding as null, which is what the stream's Encoding
                // property then returns.
                if (encoding != null)
                    this.Encoding = encoding;
                }
            }

        private class NestedContentContext : ContentContext
            {
            public override InternetStream.StateBase State
                {
                get { return new BoundedContent(); }
                }

            public NestedContentContext(MimeReadStream parent, IMimeTransferEncodingTransform transform, Encoding encoding)
                : base(encoding)
                {
                Reader = new ContentReaderWithBoundary(parent, transform);
                }
            }

        private class SimpleContentContext : ContentContext
            {
            public override InternetStream.StateBase State
                {
                get { return new SimpleContent(); }
                }

            public SimpleContentContext(MimeReadStream parent, IMimeTransferEncodingTransform transform, Encoding encoding)
                : base(encoding)
                {
                Reader = new SimpleContentReader(transform);
                }
            }

        protected class ContextWithBoundary: Context
            {
            private readonly String                 _boundary;
            private readonly BoundedContentParser   _parser;

            public String               Boundary        { get { return _boundary; } }
            public bool                 First;

            public override InternetStream.StateBase State
                {
                get { return new BoundedContent(); }
                }

            public ContextWithBoundary(MimeReadStream parent, String boundary, bool first = true)
                {
                _boundary = boundary;
                Parser = _parser = new BoundedContentParser(parent);
                First = first;
                }

            public bool IsFinal(string boundary)
                {
                // The closing delimiter is the boundary with a trailing "--", as in "abc--" for
                // boundary "abc".
                return (_boundary + "--").Equals(boundary);
                }

            public bool Match(String boundary)
                {
                // Only the exact boundary or the boundary followed by "--" matches. For example,
                // with boundary "abc", "abc--" matches, while "abcd" and "abc-" do not.
                if (boundary.StartsWith(_boundary))
                    {
                    var trailer = boundary.Substring(_boundary.Length);
                    if (trailer == ""|| trailer == "--")
                        return true;
                    return false;
                    }
                return false;
                }
            public override void ClearBoundary()
                {
                _parser.Clear();
                }
            }

        //============================================================================================================================
        // EofState - maintains the state machine state for EOF handling

        private enum EofState
            {
            Initial = 0,
            Input   = 1,
            Received= 2
            }
        }
    }
