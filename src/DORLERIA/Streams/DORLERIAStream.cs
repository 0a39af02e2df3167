/*
 * Presents a segment map as a seekable Stream. Reads go to the repository reader for the current
 * map. Writes append bytes to a pooled in-memory buffer and overlay a segment that points at them.
 * Public Stream calls do not act directly: they queue seek, read, write, set-length and dispose
 * events, which the StatefulStream base hands to the Process handlers registered in the
 * constructor, and callers wait on each event's completion. A read finishes in two steps:
 * ProcessRead starts an asynchronous repository read, and a ReadCompleteEvent queued when that
 * read ends updates the position. The content's locator is built lazily and reuses the original
 * locator until a write or length change marks the stream modified.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORLERIA.Diagnostics;
using DORLERIA.Repositories;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO;
using DORLERIA.Streams.IO.Contexts;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams
{
    using Common;
    using Common.Stateful;

    public class DORLERIAStream : StatefulStream
    {
        /// <summary>
        /// Current offset into the logical content. Only seeks, writes and completed reads change
        /// it.
        /// </summary>
        long _position;
        long _bp;
        /// <summary>
        /// Pooled write buffer, created on the first non-empty write. ProcessWrite always appends
        /// at its end and never overwrites earlier bytes, so segments already pointing into it keep
        /// their data.
        /// </summary>
        readonly Lazy<MemoryStream> _wb;
        /// <summary>
        /// Not readonly, because InvalidateStreamLocator and ReportStreamLocator replace the Lazy
        /// so that the next Locator access gets a fresh value.
        /// </summary>
        Lazy<IStreamLocator> _locator;
        readonly Lazy<IRepositoryWriter> _writer;
        readonly Lazy<IRepositoryReader> _reader;
        readonly Lazy<IRepositoryLocator> _repository;
        readonly Lazy<StreamSegmentMap> _segmentmap;
        readonly Lazy<IRepositoryBindingSource> _bs;
        /// <summary>
        /// The read event whose repository read is in flight. While it is set, any further read
        /// fails.
        /// </summary>
        ReadEvent _activeread;
        bool _wasmodified;

        /// <summary>
        /// Bindings passed in by the caller. CreateRepositoryContext adds them after the bindings
        /// taken from the original locator.
        /// </summary>
        IRepositoryBindingSource BindingSourceGiven { get; }
        protected IRepositoryBindingSource BindingSourceLocator => this._bs.Value;
        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite { get; }
        /// <summary>
        /// Taken from the segment map's Limit, so it reflects writes and truncations rather than
        /// the original locator's length.
        /// </summary>
        public override long Length => this.SegmentMap.Limit;

        public override long Position
        {
            get => this._position;
            // Goes through Seek, so setting the position queues a SeekEvent and waits for it.
            // Negative values end up as 0.
            set => this.Seek(value, SeekOrigin.Begin);
        }

        public IRepositoryLocator Repository => this._repository.Value;
        public IStreamLocator Locator => this._locator.Value;

        protected static IRepositoryManager Manager => RepositoryManager.Instance;
        protected IStreamLocator OriginalLocator { get; }
        /// <summary>
        /// Every access passes the current locator to the repository writer and returns whatever
        /// Writer.Write gives back.
        /// </summary>
        public IStreamLocator PersistedLocator => this.Writer.Write(this.Locator);
        IRepositoryReader Reader => this._reader.Value;
        StreamSegmentMap SegmentMap => this._segmentmap.Value;

        void SetWasModified(bool argument)
        {
            if (this._wasmodified != argument)
            {
                this._wasmodified = argument;
            }
        }

        /// <summary>
        /// True only for a stream opened from a locator and not yet modified. Once
        /// InvalidateStreamLocator clears it, nothing in this class sets it again.
        /// </summary>
        bool UseOriginalLocator { get; set; }

        public bool WasModified { get => this._wasmodified; protected set => this.SetWasModified(value); }
        MemoryStream WB => this._wb.Value;
        IRepositoryWriter Writer => this._writer.Value;

        /// <summary>
        /// Allocated from ObjectIDFactory. It appears in ToString and therefore in every log
        /// header.
        /// </summary>
        protected int ID { get; }

        #region Construction / Destruction

        /// <summary>
        /// A null locator makes the stream start as modified, so its locator is built from the
        /// segment map; a non-null locator is reused as-is until the first write. forreadonly only
        /// clears CanWrite; reads and seeks are unaffected.
        /// </summary>
        public DORLERIAStream(IStreamLocator locator, bool forreadonly = false, IRepositoryBindingSource bindingsource = null)
        {
            ID = ObjectIDFactory.Allocate();
            OriginalLocator = locator;
            this.WasModified = OriginalLocator == null;
            this.UseOriginalLocator = OriginalLocator != null;
            CanWrite = !forreadonly;
            BindingSourceGiven = bindingsource;

            // Each dependency is deferred until first use. The segment map is filled from the
            // original locator only when first touched, and the write buffer exists only once
            // something is written.
            this._repository = new(() => this.ValidateRepository());
            this._segmentmap = new(() => this.ValidateSegmentMap());
            this._writer = new(() => Manager.GetWriter(null));
            this._reader = new(() => Manager.GetReader());
            this._bs = new(() => this.ValidateLocatorBindings());
            this._wb = new(() => this.ValidateWriteBuffer());
            this._bp = -1;
            // Creates the first lazy locator without marking the stream modified.
            this.InvalidateStreamLocator(false);

            // Every public operation depends on these registrations, because the operations
            // themselves only queue events.
            AddHandler<SeekEvent>(this.ProcessSeek);
            AddHandler<ReadEvent>(this.ProcessRead);
            AddHandler<ReadCompleteEvent>(this.ProcessReadCompleted);
            AddHandler<SetLengthEvent>(this.ProcessSetLength);
            AddHandler<WriteEvent>(this.ProcessWrite);
            AddHandler<DisposeEvent>(this.ProcessDispose);
        }

        /// <summary>
        /// An empty, writable stream with no original locator.
        /// </summary>
        public DORLERIAStream() : this((IStreamLocator)null)
        {
        }

        /// <summary>
        /// With no locator the chained constructor marks the stream modified, so Locator is later
        /// built from the copied map. Reading SegmentMap here creates the empty map that receives
        /// the copy.
        /// </summary>
        public DORLERIAStream(StreamSegmentMap map, bool forreadonly = false, IRepositoryBindingSource bindingsource = null) : this(locator: null, forreadonly, bindingsource)
        {
            this.CanWrite = !forreadonly;
            this.SegmentMap.Copy(map);
        }

        #endregion

        #region Debugging

        protected virtual bool ShowWarnings => Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAStreamWarningsTraceFlag));
        protected override bool ShowEvents => Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAStreamEventsTraceFlag));
        protected override bool ShowState => Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAStreamStateTraceFlag));
        protected virtual bool ShowIO => Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAStreamIOTraceFlag));
        protected virtual bool ShowLocator => Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAStreamLocatorTraceFlag));
        protected virtual bool ShowCalls => false;

        protected virtual bool ShowModified => false;

        public override string ToString() => @$"{this.GetType().Name}({this.ID})";

        [Conditional(@"DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
        }

        [Conditional(@"DEBUG")]
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                // The header pads the stream's name and ID to 30 characters so that log lines line
                // up.
                Log.Create(severity).WithHeader(@"[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        [Conditional(@"DEBUG")]
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader(@"[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        [Conditional(@"DEBUG")]
        protected void TraceBS(string prefix)
        {
        }

        [Conditional(@"DEBUG")]
        protected void TraceCall(string message)
        {
        }

        /// <summary>
        /// Throws ApplicationException with the given message, or with the default message when
        /// none is given.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "M4253-02: DORLERIA stream CHECK failed.");
            }
        }

        public string ToDebugString() => this.SegmentMap.ToDebugString();
        #endregion

        #region LazyProperties

        /// <summary>
        /// Taken from the cache stream manager and disposed in Dispose.
        /// </summary>
        MemoryStream ValidateWriteBuffer() => CacheStreamManager.Instance.Allocate();
        IRepositoryLocator ValidateRepository() => this.OriginalLocator?.Repository;

        /// <summary>
        /// Returns null when there is no original locator or it reports no repositories; otherwise
        /// wraps those repositories in a RepositoryLocatorList.
        /// </summary>
        IRepositoryBindingSource ValidateLocatorBindings()
        {
            IRepositoryBindingSource result = null;
            IEnumerable<IRepositoryLocator> enumerable = this.OriginalLocator?.Repositories;
            if (enumerable != null)
            {
                result = new RepositoryLocatorList(enumerable);
            }
            return result;
        }

        /// <summary>
        /// An original locator with ContentLength 100 becomes a single LocatorSegment covering
        /// offsets 0 to 100 at base offset 0. No locator, or a length of 0 or less, gives an empty
        /// map and a Length of 0.
        /// </summary>
        StreamSegmentMap ValidateSegmentMap()
        {
            StreamSegmentMap result = new();
            IStreamLocator locator = this.OriginalLocator;
            if (locator != null && 0 < locator.ContentLength)
            {
                result.Write(0, locator.ContentLength, 0, new LocatorSegment(locator));
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Moves Initial to Reading and accepts Reading or Writing as they are, so a stream being
        /// written can still read and seek. Any other state, such as Final, throws.
        /// </summary>
        void EnsureReading()
        {
            if (this.State is Initial)
            {
                this.SetState(new StatefulStream.Reading());
            }
            else if (!((State is Reading) || (State is Writing)))
            {
                throw new InvalidOperationException(@$"E4262-27: DORLERIA stream cannot read in state [{this.State}].");
            }
        }

        /// <summary>
        /// Moves Initial or Reading to Writing and leaves Writing alone. Any other state throws.
        /// </summary>
        void EnsureWriting()
        {
            if (this.State is Initial || this.State is Reading)
            {
                this.SetState(new Writing());
            }
            else if (!(State is Writing))
            {
                throw new InvalidOperationException(@$"E4262-28: DORLERIA stream cannot write in state [{this.State}].");
            }
        }

        /// <summary>
        /// Clips the request to the end of the content. With length 100, position 90 and count 20,
        /// the count becomes 10. At or past the end the count is 0 or less, and the event completes
        /// with result 0 without touching the repository.
        /// </summary>
        void ProcessRead(ReadEvent e)
        {
            long length = this.Length;
            int count = e.Count;

            Exception error = null;
            bool queued = false;

            try
            {
                EnsureReading();
                // Only one read may be outstanding. A second read fails here, and that error
                // becomes its completion.
                if (this._activeread != null)
                {
                    throw new InvalidOperationException(@"E4291-27: another read operation is currently pending.");
                }
                if (length < this._position + count)
                {
                    count = (int)(length - this._position);
                }
                if (count <= 0)
                {
                    e.Result = 0;
                }
                else
                {
                    using (this.CreateRepositoryContext())
                    {
                        // The continuation does not change stream state itself. It queues a
                        // ReadCompleteEvent, so the position is updated during event processing.
                        // On failure the reported byte count is 0.
                        this.Reader.ReadAsync(this.SegmentMap, this._position, e.Buffer, e.Offset, count).ContinueWith((t) =>
                        {
                            Exception ex = t.Exception;
                            if (ex != null)
                            {
                                ex = ExceptionExtensions.PruneToSignificant(ex);
                            }

                            this.QueueEvent(new ReadCompleteEvent(previous: e, error: t.Exception, bytes: t.Exception == null ? t.Result.Bytes : 0));
                        });
                    }
                    this._activeread = e;
                    queued = true;
                }
            }
            catch (Exception exception)
            {
                error = exception;
            }

            // When nothing was queued (an empty read or an error), the event still completes, via
            // DeferCompletion.
            if (!queued)
            {
                DeferCompletion(e, error);
            }
        }

        /// <summary>
        /// Only a completion matching the pending read sets the read's Result and advances the
        /// position; for example, 10 bytes read at position 90 move it to 100. In every case the
        /// original read completes with the reported error.
        /// </summary>
        private void ProcessReadCompleted(ReadCompleteEvent e)
        {
            if (e.Previous == this._activeread)
            {
                this._activeread = null;
                e.Previous.Result = e.Bytes;
                this._position += e.Bytes;
            }

            this.DeferCompletion(e.Previous, e.Error);
        }

        /// <summary>
        /// Appends the bytes to the end of the write buffer and writes a StaticSegment over that
        /// buffer range into the map at the current position, overlaying what was there. For
        /// example, with 50 bytes already buffered, writing 20 bytes at position 10 maps buffer
        /// bytes 50 to 70 onto content offsets 10 to 30 and leaves the position at 30.
        /// </summary>
        void ProcessWrite(WriteEvent e)
        {
            Exception error = null;
            int count = e.Count;

            try
            {
                this.EnsureWriting();
                // This check runs after EnsureWriting, so a read-only stream has already moved to
                // Writing when the write is rejected.
                this.Check(this.CanWrite, "E4253-06: stream is read-only.");

                // A zero-length write changes nothing, not even the modified flag.
                if (0 < count)
                {
                    long location = this.WB.Position = this.WB.Length;
                    this.WB.Write(e.Buffer, e.Offset, count);

                    StaticSegment segment = new(basestream: this.WB, location, length: count, Data.SegmentFormat.Content);
                    this.SegmentMap.Write(offset: this._position, length: count, baseoffset: 0, segment);

                    this._position += count;
                    // Marks the stream modified and drops the cached locator, so the next Locator
                    // access rebuilds it from the map.
                    this.InvalidateStreamLocator(forwrite: true);
                }
            }
            catch (Exception exception)
            {
                error = exception;
            }

            // Unlike the other handlers, a write completes inline rather than through
            // DeferCompletion.
            e.Complete(error);
        }

        /// <summary>
        /// Passes the new length to the map's Truncate and leaves the position unchanged. The
        /// stream is marked modified even when the length does not change.
        /// </summary>
        void ProcessSetLength(SetLengthEvent e)
        {
            Exception error = null;

            try
            {
                this.EnsureWriting();
                this.Check(this.CanWrite, "E4253-06: stream is read-only.");
                this.SegmentMap.Truncate(0, e.Argument);
                this.InvalidateStreamLocator(forwrite: true);
            }
            catch (Exception exception)
            {
                error = exception;
            }

            this.DeferCompletion(e, error);
        }

        /// <summary>
        /// Computes the target from the origin and clamps negatives to 0; there is no upper bound.
        /// With length 100, Seek(-10, End) gives 90 and Seek(-20, Begin) gives 0. A position past
        /// the end is allowed, and reads from there return 0.
        /// </summary>
        void ProcessSeek(SeekEvent e)
        {
            long candidate;
            long offset = e.Position;
            Exception error = null;

            try
            {
                // A seek needs a readable state, so seeking a fresh stream moves it to Reading.
                this.EnsureReading();

                switch (e.Origin)
                {
                    case SeekOrigin.Begin:
                        candidate = offset;
                        break;
                    case SeekOrigin.End:
                        candidate = this.Length + offset;
                        break;
                    case SeekOrigin.Current:
                        candidate = this._position + offset;
                        break;
                    default:
                        throw new ArgumentException(@"E4256-11: seek origin unsupported.");
                }

                candidate = Math.Max(val1: candidate, val2: 0);
                this.SetPosition(candidate);

                e.Result = this._position;
            }
            catch (Exception exception)
            {
                error = exception;
            }

            this.DeferCompletion(e, error);
        }

        /// <summary>
        /// After Final, the Ensure checks make any later read, write or seek fail.
        /// </summary>
        void ProcessDispose(DisposeEvent e)
        {
            this.SetState(new StatefulStream.Final());
        }

        /// <summary>
        /// Does nothing: writes reach the buffer and segment map when they are processed.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// Refused while the stream is processing an event. Otherwise queues a ReadEvent and blocks
        /// until it completes, returning the bytes read.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            this.Check(!this.IsProcessing);
            return QueueEvent(new ReadEvent(buffer, offset, count)).WaitAndValidate().Result;
        }

        /// <summary>
        /// The queued event itself is the IAsyncResult. The callback receives that event once it
        /// completes.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            ReadEvent e = new ReadEvent(buffer, offset, count);
            if (callback != null)
            {
                e.OnComplete += (sender, args) => callback(e);
            }
            return QueueEvent(e);
        }

        /// <summary>
        /// Accepts only the ReadEvent that BeginRead returned.
        /// </summary>
        public override int EndRead(IAsyncResult ar)
        {
            if (ar is ReadEvent e)
            {
                return e.WaitAndValidate().Result;
            }
            throw new ArgumentException(@$"E4291-30: async result argument [{ar}] was not accepted.");
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.FromAsync(this.BeginRead, this.EndRead, buffer, offset, count, null);
        }

        /// <summary>
        /// Refused while processing an event or after disposal. Otherwise waits for the seek and
        /// returns the resulting position.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            this.Check(!this.IsProcessing);
            this.Check(this.State is not Final);
            return this.QueueEvent(new SeekEvent(origin, offset)).WaitAndValidate().Result;
        }

        public override void SetLength(long value)
        {
            this.QueueEvent<SetLengthEvent>(new SetLengthEvent(value)).WaitAndValidate();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Check(!this.IsProcessing);
            this.QueueEvent(new WriteEvent(buffer, offset, count)).WaitAndValidate();
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            WriteEvent e = new WriteEvent(buffer, offset, count);
            if (callback != null)
            {
                e.OnComplete += (sender, args) => callback(e);
            }
            return this.QueueEvent(e);
        }

        public override void EndWrite(IAsyncResult ar)
        {
            if (ar is WriteEvent e)
            {
                e.WaitAndValidate();
            }
            else
            {
                throw new ArgumentException(@$"E4291-18: async result argument [{ar}] was not accepted.");
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.FromAsync(this.BeginWrite, this.EndWrite, buffer, offset, count, null);
        }

        #region Teardown

        /// <summary>
        /// The buffer is disposed only if it was created, so a stream that was never written never
        /// allocates one.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this._wb.IsValueCreated)
            {
                this._wb.Value.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Always replaces the lazy locator. forwrite can only set the modified flag, never clear
        /// it, and once the stream is modified the original locator is abandoned for good.
        /// </summary>
        void InvalidateStreamLocator(bool forwrite = false)
        {
            this._locator = new Lazy<IStreamLocator>(this.ValidateStreamLocator);
            this.WasModified |= forwrite;

            if (this.WasModified && this.UseOriginalLocator)
            {
                this.UseOriginalLocator = false;
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Lets a subclass install an already persisted locator and clear the modified flag. The
        /// original locator stays abandoned.
        /// </summary>
        protected void ReportStreamLocator(IStreamLocator persistedlocator)
        {
            this._locator = new Lazy<IStreamLocator>(() => persistedlocator);
            this.WasModified = false;
        }

        /// <summary>
        /// Returns the original locator while it is still in use; otherwise LocatorFactory builds a
        /// new locator from the current segment map.
        /// </summary>
        protected virtual IStreamLocator ValidateStreamLocator()
        {
            IStreamLocator result;
            if (this.UseOriginalLocator)
            {
                result = this.OriginalLocator;
            }
            else
            {
                result = new LocatorFactory(null).Create(this.SegmentMap);
            }
            return result;
        }

        /// <summary>
        /// Labels the context with ToString. It adds the bindings derived from the original locator
        /// first, then those given by the caller.
        /// </summary>
        protected virtual RepositoryReadContext CreateRepositoryContext()
        {
            RepositoryReadContext result = new(label: this.ToString());
            return result
                .WithRepositoryBindings(bs: this.BindingSourceLocator)
                .WithRepositoryBindings(bs: this.BindingSourceGiven);
        }

        private void SetPosition(long value)
        {
            if (value != this._position)
            {
                _position = value;
            }
        }

        /// <summary>
        /// Completes the event on a new task instead of on the handler's own thread.
        /// </summary>
        void DeferCompletion(WaitableEventBase e, Exception error)
        {
            Task.Factory.StartNew(() => e.Complete(error));
        }
        #endregion

        /// <summary>
        /// Carries the finished repository read back into the event queue as a plain, non-waitable
        /// event, together with its error and byte count.
        /// </summary>
        private class ReadCompleteEvent : EventBase
        {
            public ReadEvent Previous { get; }
            public Exception Error { get; }
            public int Bytes { get; }

            public ReadCompleteEvent(ReadEvent previous, Exception error, int bytes)
            {
                this.Previous = previous;
                this.Error = error;
                this.Bytes = bytes;
            }

            public override string ToString() => @$"{base.ToString()}({this.Bytes})";
        }

        /// <summary>
        /// A waitable event that carries the requested length to ProcessSetLength.
        /// </summary>
        private class SetLengthEvent : WaitableEventBase
        {
            public long Argument { get; }

            public SetLengthEvent(long argument)
            {
                this.Argument = argument;
            }
        }
    }
}
