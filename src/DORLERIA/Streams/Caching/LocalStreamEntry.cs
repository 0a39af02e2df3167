/*
 * Manages one locally cached file, whose name is derived from a stream key's digest, as an
 * event-driven state machine in which state is only set from the event handlers. Readers register
 * through an open event that opens the file read-only in the Opened state. They then share that
 * single FileStream through seek-then-read requests, and when the last reader leaves the entry
 * returns to Closed, which closes the file. An install hashes a temporary file on a worker task,
 * checks the result against the key and moves the file into place. It reports back as an event,
 * after which every waiting install request is completed. Unload deletes the file and leaves the
 * entry in NotFound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Common;
using Common.Stateful;
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams.Caching
{
    class LocalStreamEntry : StatefulObject, IMultiplexStreamSourceAsync, IMultiplexStreamSource
    {
        /// <summary>
        /// Holds the readers registered while the file is open, as a HashSet so that registering
        /// one reader twice keeps one entry; Opened falls back to Closed when it empties.
        /// </summary>
        readonly HashSet<MultiplexReadStream> _readers;
        /// <summary>
        /// Holds the install requests waiting on the install in progress. They are completed with
        /// the error when the entry enters Failed, or taken off and completed with a result when it
        /// enters Closed.
        /// </summary>
        readonly WaitableEventQueue<InstallFileEvent> _installwaiters;
        readonly Lazy<string> _localfilename;

        public StreamKey Key { get; }
        public byte[] StreamKey => Key.Digest;
        public LocalStreamRepository Parent { get; }
        public string LocalFileName => _localfilename.Value;

        public LocalStreamEntry(LocalStreamRepository parent, StreamKey key)
        {
            Key = key;
            Parent = parent;
            _readers = new HashSet<MultiplexReadStream>();
            // The lambda reads Parent and Key only on first access, so the cache file name is
            // derived once, after construction.
            _localfilename = new Lazy<string>(() => { return Parent.DeriveCacheFileName(Key.Digest); });
            _installwaiters = new WaitableEventQueue<InstallFileEvent>();
            AddHandler<ReaderOpenEvent>(ProcessReaderOpen);
            AddHandler<ReaderCloseEvent>(ProcessReaderClose);
            AddHandler<ReadStreamEvent>(ProcessReadStream);
            AddHandler<InstallFileEvent>(ProcessInstallFile);
            AddHandler<InstallCompletedEvent>(ProcessInstallComplete);
            AddHandler<UnloadEvent>(ProcessUnload);
            AddHandler<ErrorEvent>(ProcessError);
            return;
        }
        public override string ToString() { return base.ToString() + "(" + Parent.ID.ToString() + ": " + DigestFormatter.To7String(StreamKey) + ")"; }

        protected bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIALocalStreamEntryTraceFlag));
        /// <summary>
        /// Insert tracing is also on whenever entry tracing is on.
        /// </summary>
        protected bool ShowInsert => ShowVerbose || ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIALocalStreamInsertTraceFlag));
        protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIALocalStreamEntryEventsTraceFlag));

        protected void Check(bool condition, string message = null)
        {
            if (condition == false)
                throw new ApplicationException(message ?? "M4375-08: local stream check.");
            return;
        }

        /// <summary>
        /// Entering Installing starts the background install, entering Closed completes the waiting
        /// installs with a result, and entering Failed completes them with the failure's error.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (snew is Installing installing)
                OnEnterInstalling(installing);
            else if (snew is Closed closed)
                OnEnterClosed(closed.WasInstalled);
            else if (snew is Failed failed)
                _installwaiters.Complete(failed.Error, null);
            return;
        }
        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);
            // The shared FileStream belongs to the Opened state, so any change out of Opened, such
            // as the last reader closing or an unload, releases the file handle.
            if (sold is Opened opened)
                opened.FS.Close();
            return;
        }
        /// <summary>
        /// Verification and the move run off the event thread, and their outcome comes back as an
        /// event, so state only changes inside a handler. A failure queues ErrorEvent, which is
        /// reported and moves the entry from Installing to Failed.
        /// </summary>
        void OnEnterInstalling(Installing installing)
        {
            Task.Run(() => { InstallFileWork(installing.Trigger.TemporaryFileName); })
                .ContinueWith(t =>
                {
                    // t.Exception is an AggregateException wrapping whatever InstallFileWork
                    // threw; ProcessError prunes it before logging.
                    Exception error = t.Exception;
                    if (error != null)
                        QueueEvent(new ErrorEvent(error));
                    else
                        QueueEvent(new InstallCompletedEvent());
                });
            return;
        }
        /// <summary>
        /// Closed is entered on several paths. The queued installs are detached first and then
        /// completed on DeferredCompletionWorker, outside the handler, each with the same result,
        /// so after Installing every waiter sees WasInstalled true.
        /// </summary>
        void OnEnterClosed(bool wasinstalled)
        {
            var tocomplete = _installwaiters.Detach();
            var result = GetInstallResult(wasinstalled);
            if (result.WasInstalled)
                Trace(ShowInsert, "M5014-13: LSR stream " + DigestFormatter.To20String(result.StreamKey) + " installed into " + result.ContainerURI.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
            DeferredCompletionWorker.Instance.QueueWork(() =>
            {
                tocomplete.Complete(null, e => { e.Result = result; });
            });
            return;
        }

        public bool Exists()
        {
            return File.Exists(LocalFileName);
        }
        /// <summary>
        /// Called from inside an event handler, this only logs a restraint entry with the stack
        /// trace, and the stream is still returned.
        /// </summary>
        public Stream GetStream()
        {
            if (IsProcessing)
                Log.CreateRestraint().WithHeader("E4375-09: LSR must not be event-processing:").WithStackTrace().Submit();
            return new MultiplexReadStream(this);
        }
        public CacheInstallResult InstallFile(string filename)
        {
            // Blocks the caller until the queued install event completes, then returns its result.
            return QueueEvent(new InstallFileEvent(filename)).WaitAndValidate().Result;
        }
        public Task<CacheInstallResult> InstallFileAsync(string filename)
        {
            // Does not block: it returns the install event's task, which completes when the
            // handler or the install run finishes.
            return QueueEvent(new InstallFileEvent(filename)).Task;
        }
        public Task<bool> Unload()
        {
            return QueueEvent(new UnloadEvent()).Task;
        }

        void TryOpenLocalFile()
        {
            // Ends in one of three states: Opened with a read-only FileStream, Failed with the
            // logged open error, or NotFound with a message naming the file and its directory.
            if (File.Exists(LocalFileName))
            {
                try
                {
                    var fs = new FileStream(LocalFileName, FileMode.Open, FileAccess.Read);
                    SetState(new Opened(fs));
                }
                catch (Exception ex)
                {
                    Warning(true, "W4292-03: local file " + LocalFileName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " failed to open [" + ex.GetType().Name + "]:", ex);
                    SetState(new Failed(ex));
                }
            }
            else
                SetState(new NotFound("W4739-03: stream " + Path.GetFileName(LocalFileName).Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not not found\n in " + Path.GetDirectoryName(LocalFileName).Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + "."));
            return;
        }
        /// <summary>
        /// Runs on a thread-pool task. It hashes the temporary file and throws on a key mismatch,
        /// leaving the temporary file where it is; otherwise it moves the file to the cache name.
        /// </summary>
        void InstallFileWork(string temporaryfilename)
        {
            // The using block ends before the move or delete, so the hash read no longer holds the
            // temporary file open.
            using (var fs = File.OpenRead(temporaryfilename))
            {
                var digest = fs.ToSHA256();
                // The stream key's digest must equal the SHA-256 of the content, and any
                // difference reaches ProcessError as a failed install.
                if (ByteArrayComparer.CompareS(StreamKey, digest) != 0)
                    throw new ApplicationException("E4291-11: stream-key mismatch.");
            }
            EnsureDirectory(LocalFileName);
            // When the cache file already exists, the temporary copy is dropped and the method
            // returns normally. InstallCompletedEvent still follows, so the waiters get
            // WasInstalled true.
            if (File.Exists(LocalFileName))
            {
                Trace(ShowVerbose, "M4279-11: DORLERIA stream " + DigestFormatter.To20String(StreamKey) + " already in [" + Parent?.ToString() + "].", Log.GetStackTrace());
                File.Delete(temporaryfilename);
                return;
            }
            File.Move(temporaryfilename, LocalFileName);
            Trace(ShowVerbose, "M4279-11: DORLERIA stream " + DigestFormatter.To20String(StreamKey) + " imported into [" + Parent?.ToString() + "].");
            return;
        }
        void EnsureDirectory(string filename)
        {
            var directory = Path.GetDirectoryName(filename);
            // CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            return;
        }

        public long RegisterReader(MultiplexReadStream reader)
        {
            // Blocks until the open handler runs, then returns the cached file's length, which the
            // handler reads from the shared FileStream.
            return QueueEvent(new ReaderOpenEvent(reader)).WaitAndValidate().ContentLength;
        }
        public void UnRegisterReader(MultiplexReadStream reader)
        {
            // Not awaited: the reader is removed whenever the close event is handled.
            QueueEvent(new ReaderCloseEvent(reader));
            return;
        }
        /// <summary>
        /// The position travels with each request because all readers share one FileStream, and the
        /// handler seeks to it before every read.
        /// </summary>
        public int ReadAcquiredStream(long position, byte[] buffer, int offset, int count)
        {
            var e = new ReadStreamEvent(position, buffer, offset, count);
            return QueueEvent(e).WaitAndValidate().Result;
        }
        public Task<int> ReadAcquiredStreamAsync(long position, byte[] buffer, int offset, int count)
        {
            var e = new ReadStreamEvent(position, buffer, offset, count);
            var completionsource = new TaskCompletionSource<int>();
            // The completion handler is attached before the event is queued, so a completion that
            // happens right away still reaches the task.
            e.OnComplete += (sender, args) =>
            {
                if (e.Error != null)
                    completionsource.SetException(e.Error);
                else
                    completionsource.SetResult(e.Result);
            };
            QueueEvent(e);
            return completionsource.Task;
        }

        /// <summary>
        /// For example, from Initial the entry first moves to Closed(false). If the cache file is
        /// missing it then moves to Installing and the request waits, and a second request arriving
        /// meanwhile joins the same queue. If the file already exists, or the entry is Opened, the
        /// request is answered at once with WasInstalled false.
        /// </summary>
        void ProcessInstallFile(InstallFileEvent e)
        {
            bool queued = false;
            Exception error = null;
            try
            {
                if (State is Initial)
                    SetState(new Closed(false));
                if (State is Closed || State is NotFound || State is Failed)
                {
                    if (!File.Exists(LocalFileName))
                    {
                        SetState(new Installing(e));
                        queued = _installwaiters.Enqueue(e);
                    }
                }
                else if (State is Installing)
                    queued = _installwaiters.Enqueue(e);
                if (!queued)
                    e.Result = GetInstallResult(false);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // Requests that did not join the queue are completed on DeferredCompletionWorker with
            // any error caught above.
            if (!queued)
                DeferredCompletionWorker.Instance.QueueWork(() => { e.Complete(error); });
            return;
        }
        void ProcessInstallComplete(InstallCompletedEvent e)
        {
            // Only an install in progress can finish, and Closed(true) then completes every
            // waiting install with WasInstalled true.
            if (State is Installing)
                SetState(new Closed(true));
            else
                ReportUnhandledEvent(e);
            return;
        }
        void ProcessReadStream(ReadStreamEvent e)
        {
            Exception error = null;
            try
            {
                // Reads are served only in Opened. A read may return fewer bytes than asked, and
                // zero at the end of the file.
                Stream fs = (State as Opened)?.FS;
                if (fs == null)
                    throw new InvalidOperationException("E4292-05: cannot read in state [" + State?.ToString() + "].");
                fs.Position = e.Position;
                e.Result = fs.Read(e.Buffer, e.Offset, e.Length);
            }
            catch (Exception ex)
            {
                // The error is both logged and returned to the waiting caller.
                Warning(true, "M4302-17: LSR ReadStream failed: " + ex.Message, ex);
                error = ex;
            }
            e.Complete(error);
            return;
        }
        void ProcessReaderOpen(ReaderOpenEvent e)
        {
            Exception error = null;
            try
            {
                // NotFound is reset to Closed so that each new open looks for the file again.
                // Failed is not reset, and it returns its stored error instead.
                if (State is Initial || State is NotFound)
                    SetState(new Closed(false));
                if (State is Closed)
                    TryOpenLocalFile();
                // When the entry was already Opened, the file is not reopened and the reader
                // simply joins the set.
                if (State is Opened opened)
                {
                    _readers.Add(e.Reader);
                    e.ContentLength = opened.FS.Length;
                }
                else if (State is NotFound notfound)
                    error = new FileNotFoundException("E5015-17: stream " + DigestFormatter.To20String(StreamKey) + " content unavailable.", notfound.Error);
                else if (State is ErrorStateBase failed)
                    error = failed.Error;
                else
                    throw new InvalidOperationException("E4313-04: can not open stream in state [" + State?.ToString() + "]");
            }
            catch (Exception ex)
            {
                error = ex;
            }
            e.Complete(error);
            return;
        }
        void ProcessReaderClose(ReaderCloseEvent e)
        {
            // The reader is removed in every state. A close in Closed is ignored, while other
            // states report it as unhandled.
            _readers.Remove(e.Reader);
            if (State is Opened)
            {
                if (_readers.Count == 0)
                    SetState(new Closed(false));
            }
            else if (!(State is Closed))
                ReportUnhandledEvent(e);
            return;
        }
        void ProcessUnload(UnloadEvent e)
        {
            Exception error = null;
            try
            {
                // This is the same DeriveCacheFileName call that LocalFileName uses. Result is set
                // to true only when a file was actually deleted.
                var filename = Parent.DeriveCacheFileName(StreamKey);
                if (File.Exists(filename))
                {
                    Trace(ShowVerbose, "M4375-02: DORLERIA stream " + DigestFormatter.To20String(StreamKey) + " delete ...", filename);
                    File.Delete(filename);
                    e.Result = true;
                }
                Parent.TryCleanupCacheDirectory(StreamKey);
                // Whatever state it was in, the entry ends in NotFound with the default message,
                // after the directory cleanup.
                SetState(new NotFound(null));
            }
            catch (Exception ex)
            {
                Warning(true, "W4312-03: LSR unload cache error:", ex);
                error = ex;
            }
            e.Complete(error);
            return;
        }
        /// <summary>
        /// Errors are logged; during Installing the entry moves to Failed, otherwise the error is
        /// reported as unhandled and the state is not changed.
        /// </summary>
        void ProcessError(ErrorEvent e)
        {
            var error = e.Error.PruneToSignificant();
            Warning(true, "E4539-10: local stream error: " + error.Message, error);
            if (State is Installing)
                SetState(new Failed(error));
            else
                ReportUnhandledEvent(e);
            return;
        }
        CacheInstallResult GetInstallResult(bool wasinstalled)
        {
            return new CacheInstallResult { StreamKey = StreamKey, ContainerURI = Parent.PhysicalLocation, WasInstalled = wasinstalled };
        }

        /// <summary>
        /// NotFound and Failed both derive from this, so ProcessReaderOpen can return the stored
        /// error of either.
        /// </summary>
        protected class ErrorStateBase : StateBase
        {
            public Exception Error { get; }
            public ErrorStateBase(Exception error) { Error = error; }
        }
        /// <summary>
        /// WasInstalled is true only when this state is entered from Installing through
        /// InstallCompletedEvent.
        /// </summary>
        class Closed : StateBase
        {
            public bool WasInstalled;
            public Closed(bool wasinstalled = false) { WasInstalled = wasinstalled; }
        }
        class Opening : StateBase
        {
            public Opening() { }
        }
        class Opened : StateBase
        {
            public FileStream FS { get; }
            public Opened(FileStream stream) { FS = stream; }
        }
        /// <summary>
        /// A null message gives the default not-found text.
        /// </summary>
        class NotFound : ErrorStateBase
        {
            public NotFound(string message = null) : base(new FileNotFoundException(message ?? "E4313-03: repository stream was not found in local cache.")) { }
        }
        /// <summary>
        /// Trigger supplies the temporary file name to the background install work.
        /// </summary>
        class Installing : StateBase
        {
            public InstallFileEvent Trigger;
            public Installing(InstallFileEvent e) { Trigger = e; }
        }
        class Failed : ErrorStateBase
        {
            public Failed(Exception error) : base(error) { }
        }

        class ReaderOpenEvent : WaitableEventBase
        {
            public long ContentLength;
            public readonly MultiplexReadStream Reader;
            public ReaderOpenEvent(MultiplexReadStream reader) { Reader = reader; }
        }
        class ReaderCloseEvent : EventBase
        {
            public readonly MultiplexReadStream Reader;
            public ReaderCloseEvent(MultiplexReadStream reader) { Reader = reader; }
        }
        class InstallFileEvent : WaitableEventTask<CacheInstallResult>
        {
            public string TemporaryFileName { get; }
            public InstallFileEvent(string filename) { TemporaryFileName = filename; }
        }
        class InstallCompletedEvent : EventBase
        {
            public InstallCompletedEvent() { }
        }
        class UnloadEvent : WaitableEventTaskBase<bool>
        {
            public UnloadEvent() { }
        }
        /// <summary>
        /// Result holds the byte count from the single Read call.
        /// </summary>
        class ReadStreamEvent : WaitableEventBase
        {
            public long Position;
            public byte[] Buffer;
            public int Offset;
            public int Length;
            public int Result;
            public ReadStreamEvent(long position, byte[] buffer, int offset, int length)
            {
                Position = position;
                Buffer = buffer;
                Offset = offset;
                Length = length;
            }
        }
        class ErrorEvent : EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error) { Error = error; }
        }
    }
}
