/*
 * Stores written content in memory and hands the header and body to the reading side through
 * events that the state machine processes in turn. A writer's WriteContentEvent fills a
 * MemoryStream. WriteFinishEvent then picks the empty or buffered way, which sends one block with
 * Content-Length. If Buffer is off, chunked transfer is supported and the unread bytes pass
 * DefaultChunkSize, sending switches to chunked and starts before the writer has finished. The
 * reader asks for the header once through ReadHeaderEvent, then asks for content through
 * ReadContentEvent until it gets 0. In chunked mode, a write that meets a full buffer and a read
 * that finds nothing to send are parked, and each is queued again when the other side moves
 * forward.
 */
using System;
using System.IO;
using System.Text;
using Common;
using Communication.Exceptions;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Implementation.Server;

namespace Communication.Server.HTTP.Implementation.Response {
    /// <summary>
    /// respond with content
    /// </summary>
    public abstract class HttpResponse04Content : HttpResponse03Cookies {

        /// <summary>
        /// implementation of the optional output buffer
        /// </summary>
        private MemoryStream _contentbuffer;

        /// <summary>
        /// if set write is pending for completion
        /// </summary>
        private volatile WriteContentEvent _pendingwrite;

        /// <summary>
        /// if set read is pending results
        /// </summary>
        private volatile ReadContentEvent _pendingread;

        /// <summary>
        /// next position to read from buffer
        /// </summary>
        private long _readposition;

        /// <summary>
        /// option to defer sending content until final content was written
        /// </summary>
        public sealed override bool Buffer { get; set; }

        /// <summary>
        /// check if buffer can be chunked
        /// </summary>
        private bool CanBeChunked => !Buffer && IsChunkedTransferEncodingSupported;

        /// <summary>
        /// upper limit to read
        /// </summary>
        private long BufferLimit => _contentbuffer?.Length ?? 0L;

        /// <summary>
        /// bytes available in the buffer
        /// </summary>
        private long BufferPending => BufferLimit - _readposition;

        /// <summary>
        /// check if buffer is full
        /// </summary>
        private bool IsContentBufferFull => DefaultChunkSize < BufferPending;

        /// <summary>
        /// create new instance
        /// </summary>
        public HttpResponse04Content() {
            // Every content operation arrives as a queued event, so these handlers run through the
            // machine instead of on the caller's thread.
            AddHandler<WriteContentEvent>(ProcessWriteContent);
            AddHandler<ReadHeaderEvent>(ProcessReadHeader);
            AddHandler<WriteFinishEvent>(ProcessWriteFinish);
            AddHandler<ReadContentEvent>(ProcessReadContent);
        }

        /// <summary>
        /// use hook for state evaluation
        /// </summary>
        protected override void OnStateChanged(StateBase sold, StateBase snew) {
            base.OnStateChanged(sold, snew);
            // The buffer must be rewound so that buffered reads start at byte 0. It exists here
            // because ContentBuffering is entered only by a write, and that write creates the
            // buffer.
            if (snew is SendBuffered) {
                _contentbuffer.Position = 0;
            } else if (snew is SendChunked) {
                // Chunked sending is started at the switch itself, while the handler may still be
                // writing.
                C2R.InitiateSending();
            }
        }

        /// <summary>
        /// process write event
        /// </summary>
        private void ProcessWriteContent(WriteContentEvent e) {
            var pending = false;
            Exception exception = null;
            try {
                // The first write moves Initial to ContentBuffering. Headers can still be added in
                // that state, so the switch to chunked at 748 can still add its header.
                if (State is Initial) {
                    SetState(new ContentBuffering());
                }
                // The check is chunked and more than DefaultChunkSize (65536) bytes unread, for
                // example 70000. The write is then parked and not completed, so the writer stays
                // blocked in WaitAndValidate until the reader has drained the buffer.
                if (State is SendChunked && IsContentBufferFull) {
                    pending = MakeWritePending(e);
                } else if (State is IAllowContentWriting) {
                    _contentbuffer = _contentbuffer ?? new MemoryStream();
                    // New data is always appended at the end of the buffer. Chunk reads track
                    // their own _readposition instead of using the stream position.
                    _contentbuffer.Position = _contentbuffer.Length;
                    _contentbuffer.Write(e.Buffer, e.Offset, e.Length);
                    // Example: Buffer off and chunked supported, with 70000 unread bytes in
                    // ContentBuffering. The Transfer-Encoding header is added while headers are
                    // still allowed, and the state then moves to SendChunked, which allows no
                    // further header writes.
                    if (CanBeChunked && State is ContentBuffering && IsContentBufferFull) {
                        AddHeader("Transfer-Encoding", "chunked");
                        SetState(new SendChunked());
                    }
                } else {
                    throw new InvalidOperationException("R3154-12: HTTP response content cannot write in state [" + State + "].");
                }
                // A reader parked for lack of data is queued again so that it picks up the new
                // bytes.
                ContinueReading();
            } catch (Exception x) { exception = x; }
            // A parked write is completed only later, when ContinueWriting queues it again and it
            // passes through this handler a second time. Any exception reaches the waiting writer
            // through Complete.
            if (!pending) e.Complete(exception);
        }

        /// <summary>
        /// process write finish
        /// </summary>
        private void ProcessWriteFinish(WriteFinishEvent e) {
            // If the handler finishes without writing anything, the response is sent with no body.
            if (State is Initial) {
                SetState(new SendEmptyContent());
            } else if (State is ContentBuffering) {
                SetState(new SendBuffered());
            } else if (State is SendBuffered || State is SendEmptyContent) {
                // not regular, ignored
            } else if (State is SendChunked chunked) {
                // In chunked mode, finishing only sets the flag. The reader is woken so that it
                // can send the remaining bytes and then the zero-length closing chunk.
                chunked.HandlerFinished = true;
                ContinueReading();
            } else {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// process read header event
        /// </summary>
        private void ProcessReadHeader(ReadHeaderEvent e) {
            Exception exception = null;
            try {
                // The header can be read only once sending has begun. For empty content the header
                // is the whole response, so the state goes straight to SendCompleted.
                if (State is SendingState) {
                    PopulateEncodedHeader(e);
                    if (State is SendEmptyContent) {
                        SetState(new SendCompleted());
                    }
                } else {
                    throw new InvalidOperationException("E3153-06: HTTP response header unavailable in state [" + State + "].");
                }
            } catch (Exception x) { 
                Warning("W3153-14: HTTP response read header failed:", x);
                exception = x;
            }
            e.Complete(exception);
        }

        /// <summary>
        /// process read content event
        /// </summary>
        /// <param name="e">event to process</param>
        private void ProcessReadContent(ReadContentEvent e) {
            var pending = false;
            Exception exception = null;
            try {
                if (State is SendBuffered) {
                    e.Result = _contentbuffer.Read(e.Buffer, e.Offset, e.Length);
                    if (_contentbuffer.Position == _contentbuffer.Length) {
                        SetState(new SendCompleted());
                    }
                } else if (State is SendChunked chunked) {
                    // The order of checks matters. A parked write is resumed first, but only once
                    // the buffer is fully sent.
                    if (ContinuePendingWrite(chunked, e)) {
                        pending = true;
                    } else if (BufferPending == 0 && !chunked.HandlerFinished) {
                        ContinueWriting();
                        pending = MakeReadPending(e);
                    } else if (PopulateChunk(chunked, e)) {
                        SetState(new SendCompleted());
                    }
                } else if (State is SendCompleted) {
                    e.Result = 0;
                } else {
                    throw new InvalidOperationException("E3153-08: HTTP response content unavailable in state [" + State + "].");
                }
            } catch (Exception x) { 
                Warning("W3153-13: HTTP response read content failed:\n" + x.ToSummaryString()); 
                exception = x; 
            }
            if (!pending) e.Complete(exception);
        }

        /// <summary>
        /// handle pending content
        /// </summary>
        /// <returns></returns>
        internal override bool HasPendingContent() => State is SendBuffered || State is SendChunked;

        /// <summary>
        /// release resources
        /// </summary>
        protected override void OnCleanup() {
            // This runs when the state becomes Final. Parked operations are completed with an
            // error, so their waiters wake up instead of staying blocked.
            base.OnCleanup();
            _contentbuffer?.Dispose();
            _pendingwrite?.Complete(new HttpServerTerminatedException("E3154-19: server terminates."));
            _pendingread?.Complete(new HttpServerTerminatedException("E3154-20: server terminates."));
        }

        /// <summary>
        /// prepare to accept read operation
        /// </summary>
        /// <param name="read">event argument for pending operation</param>
        private bool MakeReadPending(ReadContentEvent read) {
            // Only one read can be parked at a time.
            if (_pendingread != null)
                throw new InvalidOperationException("E3154-17: HTTP response content read already pending.");
            _pendingread = read;
            return true;
        }

        /// <summary>
        /// continue with read
        /// </summary>
        private void ContinueReading() {
            var prev = _pendingread;
            if (prev != null) {
                // The field is cleared before the event is queued again, so that the event can
                // park itself once more when it is processed.
                _pendingread = null;
                QueueEvent(prev);
            }
        }

        /// <summary>
        /// prepare to accept write operation
        /// </summary>
        /// <param name="write">event argument for pending operation</param>
        private bool MakeWritePending(WriteContentEvent write) {
            // Only one write can be parked at a time.
            if (_pendingwrite != null)
                throw new InvalidOperationException("E3154-16: HTTP response content write already pending.");
            _pendingwrite = write;
            return true;
        }

        /// <summary>
        /// continue with write
        /// </summary>
        private void ContinueWriting() {
            var prev = _pendingwrite;
            if (prev != null) {
                _pendingwrite = null;
                QueueEvent(prev);
            }
        }

        /// <summary>
        /// continue pending write operation 
        /// </summary>
        /// <returns>pending write was signaled complete</returns>
        private bool ContinuePendingWrite(SendChunked chunked, ReadContentEvent e) {
            var processed = false;
            // Once every buffered byte has been sent, the buffer is emptied and reused for the
            // parked write. The current read is parked, and the write queues it again when its
            // handler calls ContinueReading.
            if (_pendingwrite != null && BufferPending == 0) {
                MakeReadPending(e);
                _contentbuffer.SetLength(0);
                _readposition = 0;
                ContinueWriting();
                processed = true;
            }
            return processed;
        }

        /// <summary>
        /// fill content into chunked buffer
        /// </summary>
        /// <param name="state">current processing state</param>
        /// <param name="e">event argument</param>
        /// <returns>true in case of 'last-buffer' assigned</returns>
        private bool PopulateChunk(SendChunked state, ReadContentEvent e) {
            var finishtransfer = false;
            const int bookkeeping = 10;
            var offset = e.Offset;
            var limit = e.Length - bookkeeping;
            var pending = _contentbuffer.Length - _readposition;
            var todo = (int)Math.Min(limit, pending);
            if (todo == 0 && _pendingwrite != null) {
                Log.Restraint("-- chunk empty???");
            }
            // prefix: length
            var bytes = (todo.ToString("X") + "\r\n").ToUTF8();
            Array.Copy(bytes, 0, e.Buffer, offset, bytes.Length);
            offset += bytes.Length;
            
            // process data
            var position = _contentbuffer.Position;
            try {
                _contentbuffer.Position = _readposition;
                var done = _contentbuffer.Read(e.Buffer, offset, todo);
                if (done != todo) throw new InvalidOperationException("E3154-02: HTTP response unexpected read underflow.");
                offset += done;
                _readposition += done;
            } finally {
                _contentbuffer.Position = position;
            }

            // post-fix
            bytes = "\r\n".ToUTF8();
            Array.Copy(bytes, 0, e.Buffer, offset, bytes.Length);
            offset += bytes.Length;
            e.Result = offset - e.Offset;
            // Finishing needs both conditions. Example: the handler has finished with 100 bytes
            // unread. One read sends a 100-byte chunk and returns false, and the next read sends
            // the zero-length chunk and returns true.
            if (pending == 0 && state.HandlerFinished) {
                finishtransfer = true;
            }
            return finishtransfer;
        }

        /// <summary>
        /// prepare header (called only once)
        /// </summary>
        /// <param name="e">event argument to hold result</param>
        private void PopulateEncodedHeader(ReadHeaderEvent e) {
            var header = BuildHeader();
            var bytes = Encoding.UTF8.GetBytes(header);
            // The whole header must fit in one read buffer, because it is produced in a single
            // read.
            if (bytes.Length > e.Length)
                throw new InternalBufferOverflowException("E2075-20: response header exceeds write buffer (" + bytes.Length + " bytes)");
            TraceHeader(header);
            Array.Copy(bytes, 0, e.Buffer, e.Offset, bytes.Length);
            e.Result = bytes.Length;
        }

        /// <summary>
        /// populate header
        /// </summary>
        /// <returns>header string</returns>
        protected string BuildHeader() {
            var hdr = new StringBuilder();
            hdr.AppendFormat("HTTP/1.1 {0}\r\n", Status);
            // Content-Length is written only for buffered or empty bodies. Chunked responses rely
            // on the Transfer-Encoding header, which sits in Headers.
            if (State is SendBuffered) {
                hdr.AppendFormat("Content-Length: " + _contentbuffer.Length + "\r\n");
            } else if (State is SendEmptyContent) {
                // A HEAD response reports the length given through AddHeader("Content-Length"), or
                // 0 if none was given. That header is held in ExplicitContentLength and is not
                // stored in Headers.
                if (Request.HttpMethod == "HEAD") {
                    hdr.AppendFormat("Content-Length: " + ExplicitContentLength.GetValueOrDefault() + "\r\n");
                } else {
                    hdr.AppendFormat("Content-Length: 0\r\n");
                }
            }
            if (ContentType != null)
                hdr.AppendFormat("Content-Type: {0}\r\n", ContentType);
            foreach (var key in Headers.Keys) {
                hdr.AppendFormat("{0}: {1}\r\n", key, Headers[(string)key]);
            }
            // Lines from subclasses, such as cookies, come after the ordinary headers. The empty
            // line at 988 ends the header block.
            OnComposeHeader(hdr);
            hdr.Append("\r\n");
            return hdr.ToString();
        }
    }

} // namespace Communication.Server.HTTP.Implementation.Response
