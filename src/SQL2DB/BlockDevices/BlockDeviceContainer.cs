/*
 * Keeps many logical block-device files inside one physical container file, which works as an
 * append-only log of serialized headers and data blocks, and drives all work through a state
 * machine fed by queued events. Mount, Open, Read, Write, Close, Consolidate and SetProtection
 * each queue an event and wait until its handler completes it. Internal events carry the container
 * from Opening through Loading to Ready: the physical file is opened, its headers are replayed
 * into per-file segment maps, and parked Open calls are resumed. Writes append a new DataBlock
 * with a rising time stamp, and reads seek into a stored block through the plain or protected
 * stream. Entering an IContainerOpen state requires the physical file to be open, and leaving one
 * closes it.
 */
using Common;
using Common.Segmentation;
using Common.Stateful;
using SQL2DB.BlockDevices.Abstract;
using SQL2DB.BlockDevices.Data;
using SQL2DB.BlockDevices.Protection;
using SQL2DB.BlockDevices.Serialization;
using SQL2DB.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SQL2DB.BlockDevices
{
    /// <summary>
    /// Class BlockDeviceContainer is the abstract root class for all concrete container members.
    /// </summary>
    public abstract partial class BlockDeviceContainer : StatefulObject
    {
        #region State classes ---------------------------------------------------------
        /// <summary>Class Opening.</summary>
        protected class Opening: StateBase { }
        /// <summary>Class Loading.</summary>
        protected class Loading: StateBase, IContainerOpen { }
        /// <summary>Class Ready.</summary>
        protected class Ready : StateBase, IContainerOpen, ICanConsolidate, ICanProtect { }
        /// <summary>Class Closed.</summary>
        protected class Closed : StateBase, ICanConsolidate { }
        /// <summary>Class Consolidating.</summary>
        protected class Consolidating : StateBase, IContainerOpen
        {
            /// <summary>
            /// State to return to when ProcessConsolidateEnd runs. ProcessHeaders passes a new
            /// Ready, and ProcessConsolidateBegin passes whichever state was current, Ready or
            /// Closed.
            /// </summary>
            public StateBase Previous;
            public Consolidating(StateBase previous)
            {
                this.Previous = previous;
            }
        }
        /// <summary>Class Failed.</summary>
        protected class Failed : StateBase
        {
            /// <summary>
            /// Cause of the failure. OnEnterState logs it and hands it to every Open request still
            /// parked.
            /// </summary>
            public Exception Error { get; }
            public Failed(Exception error) => this.Error = error;
        }

        #endregion
        #region Event classes ---------------------------------------------------------

        /// <summary>Class MountEvent.</summary>
        protected class MountEvent: WaitableEventBase { }
        /// <summary>Class OpenEvent.</summary>
        protected class OpenEvent: WaitableEventBase
        {
            /// <summary>
            /// Characteristics selects a temporary or persistent file in CreateBlockDeviceFile and
            /// must match when an existing name is reopened. Result is filled in by OpenWork before
            /// the event completes.
            /// </summary>
            public readonly DeviceKind Characteristics;
            public readonly string FileName;
            public BlockDeviceFile Result;

            public OpenEvent(string filename, DeviceKind character)
            {
                this.FileName = filename;
                this.Characteristics = character;
            }
        }
        /// <summary>Class OpenPhysicalEvent.</summary>
        protected class OpenPhysicalEvent : EventBase { }
        /// <summary>Class LoadEvent.</summary>
        protected class LoadEvent: EventBase { }
        /// <summary>Class HeadersEvent.</summary>
        protected class HeadersEvent : EventBase
        {
            public bool ShouldConsolidate { get; }
            /// <summary>
            /// Load passes true when it replayed no file header. ProcessHeaders uses the flag only
            /// when IsConsolidationEnabled is true.
            /// </summary>
            public HeadersEvent(bool shouldconsolidate)
            {
                this.ShouldConsolidate = shouldconsolidate;
            }
        }
        /// <summary>Class ReadEvent.</summary>
        protected class ReadEvent: WaitableEventBase
        {
            /// <summary>
            /// Data is the stored block that holds the bytes, and IO gives the file offset and the
            /// destination for BlockDeviceFOP.Read. ReadIO combines the two into a stream position.
            /// </summary>
            public readonly BlockDeviceFile File;
            public readonly IOParameters IO;
            public readonly DataBlock Data;
            public ReadEvent(BlockDeviceFile file, IOParameters io, DataBlock data)
            {
                this.File = file;
                this.Data = data;
                this.IO = io;
            }
        }
        /// <summary>Class WriteEvent.</summary>
        protected class WriteEvent: WaitableEventBase
        {
            public BlockDeviceFile File;
            public IOParameters IO;
            /// <summary>
            /// Set by WriteWork to the block just appended, including its time stamp.
            /// </summary>
            public DataBlock Result;
            public WriteEvent(BlockDeviceFile file, IOParameters io)
            {
                this.File = file;
                this.IO = io;
            }
        }
        /// <summary>Class ConsolidateBeginEvent.</summary>
        protected class ConsolidateBeginEvent: WaitableEventBase { }
        /// <summary>Class ConsolidateTriggerEvent.</summary>
        protected class ConsolidateTriggerEvent: EventBase { }
        /// <summary>Class ConsolidateEndEvent.</summary>
        protected class ConsolidateEndEvent: EventBase { }
        /// <summary>Class ProtectionEvent.</summary>
        protected class ProtectionEvent: WaitableEventBase
        {
            /// <summary>
            /// Method and Action from these parameters are read by ProcessProtection and
            /// ProtectionApply.
            /// </summary>
            public ProtectionParameters P { get; }
            public ProtectionEvent(ProtectionParameters p)
            {
                this.P = p;
            }
        }
        /// <summary>Class CloseEvent.</summary>
        protected class CloseEvent: WaitableEventBase
        {
            /// <summary>
            /// The file to detach. CloseWork checks that this exact object is registered under its
            /// index.
            /// </summary>
            public readonly BlockDeviceFile File;
            public CloseEvent(BlockDeviceFile file)
            {
                this.File = file;
            }
        }
        /// <summary>Class DisposeEvent.</summary>
        protected class DisposeEvent: EventBase { }
        /// <summary>Class ErrorEvent.</summary>
        protected class ErrorEvent: EventBase
        {
            /// <summary>
            /// Carried into a new Failed state by ProcessError.
            /// </summary>
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                this.Error = error;
            }
        }

        #endregion

        /// <summary>CreateIf.</summary>
        public bool CreateIf { get; set; }

        /// <summary>ConsolidateOnClose.</summary>
        public bool ConsolidateOnClose => false;

        /// <summary>ContainerKey.</summary>
        public string ContainerKey { get; }

        /// <summary>Files.</summary>
        public IEnumerable<BlockDeviceFile> Files => GetFiles();

        /// <summary>
        /// Two views of the same open files, kept in step. OpenWork and LoadFileHeader add to both,
        /// and CloseWork removes from both.
        /// </summary>
        private readonly Dictionary<int, BlockDeviceFile> _filesbyindex;
        private readonly Dictionary<string, BlockDeviceFile> _filesbyname;
        /// <summary>
        /// Highest file index seen. It is reset to 0 on entering Loading, raised by Load to the
        /// largest stored index, and pre-incremented by OpenWork, so stored indices 1 and 3 lead to
        /// a new file getting 4.
        /// </summary>
        private int _lastfileindex;
        /// <summary>
        /// Write time-stamp counter. Load raises it to the largest TS found and WriteWork
        /// pre-increments it, so with a stored maximum of 41 the next write gets 42.
        /// </summary>
        private int _lastblockts;

        /// <summary>
        /// Open requests that arrive while Opening or Loading. They are requeued on entering Ready,
        /// or completed with the error on entering Failed.
        /// </summary>
        private readonly WaitableEventQueue<OpenEvent> _openwaiters;
        /// <summary>
        /// Built on first access by ValidateProtection, so _securitymethodpreset only affects the
        /// instance if it is set before Protection is first read.
        /// </summary>
        private readonly Lazy<ContainerProtection> _protection;
        /// <summary>
        /// Raw handle to the container file. After ValidateHeaders meets the first verification
        /// header, _protectedstream wraps it, and UnderlayStream returns the wrapper from then on.
        /// </summary>
        private FileStream _physicalfile;
        private ProtectedFileStream _protectedstream;
        private string _securitymethodpreset;

        /// <summary>UnderlayStream.</summary>
        protected Stream UnderlayStream
        {
            get
            {
                // Requires IsProcessing to be true before the stream is handed out.
                this.Check(this.IsProcessing);
                return (Stream)_protectedstream ?? _physicalfile;
            }
        }

        /// <summary>IsProtectedStream.</summary>
        protected bool IsProtectedStream => _protectedstream != null;

        /// <summary>Gets PhysicalPath.</summary>
        public string PhysicalPath { get; }

        /// <summary>Gets Protection.</summary>
        internal ContainerProtection Protection => _protection.Value;

        /// <summary>Gets the container instance number.</summary>
        protected int ID { get; }

        /// <summary>Gets a value indicating whether the container is open.</summary>
        public bool IsOpen => this.State is IContainerOpen;

        /// <summary>Gets a value indicating whether the container is protected.</summary>
        public bool IsProtected => this.Protection.IsEnabled;

        /// <summary>Gets a value indicating whether consolidation is enabled.</summary>
        public bool IsConsolidationEnabled => false;

        /// <summary>Constructs the BlockDeviceContainer</summary>
        /// <param name="physicalpath">A string containing the physicalpath</param>
        /// <exception cref="ArgumentNullException">Thrown when one or more required arguments are
        /// null.</exception>
        public BlockDeviceContainer(string physicalpath)
        {
            // Interlocked keeps instance numbers distinct even when containers are built on
            // several threads. ToString uses the number.
            this.ID = Interlocked.Increment(ref _idseed);
            this.PhysicalPath = physicalpath ?? throw new ArgumentNullException(nameof(physicalpath));
            // The key is "cs:" followed by the first 0x10 (16) characters of the ToBase32 text of
            // ToSHA256 applied to "cs:" plus the path, so the same path always gives the same key.
            this.ContainerKey = "cs:" + ($"cs:{this.PhysicalPath}").ToSHA256().ToBase32().Substring(0, 0x10);
            // A missing container file is created unless a caller sets CreateIf to false before
            // the physical file is opened.
            this.CreateIf = true;
            _protection = new Lazy<ContainerProtection>(this.ValidateProtection);
            _filesbyname = new Dictionary<string, BlockDeviceFile>();
            _filesbyindex = new Dictionary<int, BlockDeviceFile>();
            _openwaiters = new WaitableEventQueue<OpenEvent>();
            // Each event type has exactly one handler, and each handler checks the current state
            // to decide whether the event applies.
            AddHandler<MountEvent>(this.ProcessMount);
            AddHandler<OpenEvent>(this.ProcessOpen);
            AddHandler<OpenPhysicalEvent>(this.ProcessOpenPhysical);
            AddHandler<LoadEvent>(this.ProcessLoad);
            AddHandler<HeadersEvent>(this.ProcessHeaders);
            AddHandler<ReadEvent>(this.ProcessRead);
            AddHandler<WriteEvent>(this.ProcessWrite);
            AddHandler<ConsolidateBeginEvent>(this.ProcessConsolidateBegin);
            AddHandler<ConsolidateTriggerEvent>(this.ProcessConsolidateTrigger);
            AddHandler<ConsolidateEndEvent>(this.ProcessConsolidateEnd);
            AddHandler<ProtectionEvent>(this.ProcessProtection);
            AddHandler<CloseEvent>(this.ProcessClose);
            AddHandler<DisposeEvent>(this.ProcessDispose);
            AddHandler<ErrorEvent>(this.ProcessError);
        }

        /// <summary>ToString.</summary>
        /// <returns>A string</returns>
        public override string ToString()
        {
            return $"{this.GetType().Name}({this.ID})";
        }

        /// <summary>Gets a value indicating whether the verbose.</summary>
        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(BlockDeviceVerboseTraceFlag));
        /// <summary>Gets a value indicating whether the show loading.</summary>
        protected virtual bool ShowLoading => ClassTrace.IsTraceEnabled(typeof(BlockDeviceLoadingTraceFlag));
        /// <summary>Gets a value indicating whether the show consolidate.</summary>
        protected virtual bool ShowConsolidate => ClassTrace.IsTraceEnabled(typeof(BlockDeviceConsolidateTraceFlag));
        /// <summary>Gets a value indicating whether the show block write.</summary>
        protected virtual bool ShowBlockWrite => ClassTrace.IsTraceEnabled(typeof(BlockDeviceWritingTraceFlag));
        /// <summary>ShowProtection.</summary>
        protected virtual bool ShowProtection => true;
        /// <summary>Gets a value indicating whether the show i/o.</summary>
        protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(BlockDeviceIOTraceFlag));
        /// <summary>Gets a value indicating whether the show events.</summary>
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(BlockDeviceEventsTraceFlag));
        /// <summary>Gets a value indicating whether the show state.</summary>
        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(BlockDeviceStateTraceFlag));
        /// <summary>Gets a value indicating whether the show physical file.</summary>
        protected virtual bool ShowPhysicalFile => ClassTrace.IsTraceEnabled(typeof(BlockDevicePhysicalFileTraceFlag));

        #region tracing
        private void TraceRead(BlockDeviceFile file, DataBlock data, byte[] buffer = null)
        {
            // At most the first 64 bytes of the buffer are dumped, 16 per row. ReadWork passes no
            // buffer, so a read logs only its header line, with the payload position CP +
            // HeaderLength.
            if (this.ShowIO)
            {
                Log.Create(LogSeverity.network)
                    .WithHeader($"----> R-DATA {file.FileIndex:D} {file.Characteristic,-8} {data.LBA:X8} {data.CP + data.HeaderLength:X8}")
                    .WithData(buffer != null ? $"\n{HexDump.Convert(buffer, 0, Math.Min(buffer.Length, 64), 16)}" : null)
                    .Submit();
            }
        }

        private void TraceWrite(BlockDeviceFile file, DataBlock data, byte[] buffer = null)
        {
            // Logs the LBA range as LBA to LBA + Length and the block's time stamp. The dump is
            // limited to 64 bytes, as in TraceRead.
            if (this.ShowIO)
            {
                Log.Create(LogSeverity.pimp)
                    .WithHeader($"<---- W-DATA {data.FileIndex} {file.Characteristic,-8} [{data.LBA:X8}..{data.LBA + data.Length:X8}] @{data.TS:D6}")
                    .WithData(buffer == null ? null : $"\n{HexDump.Convert(buffer, 0, Math.Min(buffer.Length, 64), 16)}")
                    .Submit();
            }
        }

        #endregion
        #region Debug
        /// <summary>Check.</summary>
        /// <param name="condition">True to condition.</param>
        /// <param name="message">Message describing the.</param>
        protected void Check(bool condition, string message = null)
        {
            // Every consistency check in this class goes through RuntimeChecking.Check.
            RuntimeChecking.Check(condition, message);
        }

        #endregion
        #region Validation 
        private FileStream ValidatePhysicalFileStream()
        {
            // Both path checks run before any file access, so a blank path or a directory fails
            // with an ArgumentException and no file is created.
            if (string.IsNullOrWhiteSpace(this.PhysicalPath))
            {
                throw new ArgumentException("E4273-10: BDCS physical path required.");
            }
            if (Directory.Exists(this.PhysicalPath))
            {
                throw new ArgumentException("E4193-04: BDCS expected container file argument, not a directory.");
            }

            this.Trace(this.ShowPhysicalFile, "M4273-09: BDCS opening " + this.PhysicalPath.Quote() + " ...");

            // When CreateIf is false, a missing file is an error. When it is true,
            // FileMode.OpenOrCreate below starts an empty container.
            if (!File.Exists(this.PhysicalPath) && !this.CreateIf)
            {
                throw new FileNotFoundException($"E4336-18: BDCS container file {this.PhysicalPath.Quote()} was not found.");
            }
            // FileShare.None locks out every other opener while the container is open. The final
            // true asks for asynchronous I/O with a 4096-byte buffer.
            FileStream fileStream = new FileStream(this.PhysicalPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, true);
            this.Trace(this.Verbose, "M4193-05: BDCS container " + this.ContainerKey + " " + this.PhysicalPath.Quote() + " (" + fileStream.SafeFileHandle.DangerousGetHandle().ToString() + ") opened.");
            return fileStream;
        }

        /// <summary>
        /// An iterator, so nothing runs until it is enumerated, and each call replays the log from
        /// position 0. Protection headers are consumed here and never yielded; every other header
        /// is yielded, and a DataBlock's payload is then skipped by seeking past Length so the next
        /// read starts at the following header.
        /// </summary>
        private IEnumerable<BlockHeader> ValidateHeaders()
        {
            int count = 0;
            this.Check(this.IsProcessing);
            // Replay must start on the raw file, because only the first verification header
            // switches reading over to the protected stream.
            this.Check(!this.IsProtectedStream);
            this.Trace(this.Verbose, $"R4281-16: BDCS validating headers in state [{this.State}] ...");
            this.UnderlayStream.Position = 0L;
            while (this.UnderlayStream.Position < this.UnderlayStream.Length)
            {
                BlockHeader header = BlockSerializer.Deserialize(this.UnderlayStream);
                if (this.ShowLoading)
                {
                    Log.Create(LogSeverity.network)
                        .WithHeader($"M4193-14: ====> {(this.UnderlayStream is ProtectedFileStream ? '$' : '@')}{header.CP:X8} [{header}]")
                        .WithFormattedData(header)
                        .Submit();
                }
                count++;
                switch (header)
                {
                    case ProtectionKeyHeader pkh:
                        this.Protection.Add(pkh);
                        break;
                    case ProtectionVerificationHeader pvh:
                        // The first verification header marks where protected content begins: it
                        // is registered with index 0, and from here UnderlayStream reads through
                        // the protected stream. A later verification header is registered with
                        // index 1.
                        if (!this.IsProtectedStream)
                        {
                            this.Protection.Add(pvh, 0);
                            this.Trace(this.ShowProtection, $"M4248-07: BDCS protected section starts at 0x{_physicalfile.Position:X8}.");
                            _protectedstream = this.Protection.OpenStream(_physicalfile);
                        }
                        else
                        {
                            this.Protection.Add(pvh, 1);
                        }
                        break;
                    default:
                        // The header is yielded while the stream sits just past it. Load only
                        // updates in-memory maps while iterating, and the consolidation paths take
                        // a full list first, so the position is not moved under the iterator.
                        yield return header;

                        if (header is DataBlock data)
                        {
                            this.UnderlayStream.Seek(data.Length, SeekOrigin.Current);
                        }
                        break;
                }
            }
            this.Trace(this.Verbose, "M4193-20: BDCS container loaded " + count + " record(s).");
        }

        /// <summary>
        /// Lazy factory for Protection. It uses whatever method preset ProcessProtection stored
        /// before first access.
        /// </summary>
        private ContainerProtection ValidateProtection()
        {
            return new ContainerProtection(_securitymethodpreset);
        }
        #endregion
        #region Public interface methods ---------------------------------------------

        /// <summary>Delegate to dispose.</summary>
        protected override void Dispose(bool disposing)
        {
            // Queues the event without waiting. ProcessDispose then moves the container to Final.
            this.QueueEvent(new DisposeEvent());
        }

        /// <summary>Mounts this instance.</summary>
        public void Mount()
        {
            // Returns once Opening has been entered, not once Ready. Loading continues afterwards
            // through queued events.
            this.QueueEvent(new MountEvent()).WaitAndValidate();
        }

        /// <summary>Opens.</summary>
        /// <param name="filename">Filename of the file.</param>
        /// <param name="character">(Optional) The character.</param>
        /// <returns>A property providing access to the BlockDeviceFile.</returns>
        public BlockDeviceFile Open(string filename, DeviceKind character = DeviceKind.DATA)
        {
            // Mounts the container first when it is Initial or Closed. The call blocks until
            // OpenWork runs in Ready or the container fails.
            return this.QueueEvent(new OpenEvent(filename, character)).WaitAndValidate().Result;
        }

        /// <summary>Closes the given file.</summary>
        /// <param name="file">The file.</param>
        public void Close(BlockDeviceFile file)
        {
            this.QueueEvent(new CloseEvent(file)).WaitAndValidate();
        }

        /// <summary>Reads the given file.</summary>
        /// <param name="file">   The file.</param>
        /// <param name="io">     The io.</param>
        /// <param name="data">   Information describing the.</param>
        public void Read(BlockDeviceFile file, IOParameters io, DataBlock data)
        {
            // The block must belong to the same file index as the file it is read for.
            this.Check(file.FileIndex == data.FileIndex);
            this.QueueEvent(new ReadEvent(file, io, data)).WaitAndValidate();
        }

        /// <summary>Writes.</summary>
        /// <param name="file">The file.</param>
        /// <param name="p">   The ParametersParameters.</param>
        /// <returns>A DataBlock.</returns>
        public DataBlock Write(BlockDeviceFile file, IOParameters p)
        {
            // Blocks until WriteWork has appended the block, then returns that block.
            return this.QueueEvent(new WriteEvent(file, p)).WaitAndValidate().Result;
        }

        /// <summary>Consolidates.</summary>
        public void Consolidate()
        {
            // Blocks until ProcessConsolidateBegin completes the event. With
            // IsConsolidationEnabled false it completes with an error.
            this.QueueEvent(new ConsolidateBeginEvent()).WaitAndValidate();
        }

        /// <summary>Sets a protection.</summary>
        /// <param name="pp">The PP.</param>
        /// <exception cref="ArgumentNullException">Thrown when one or more required arguments are
        /// null.</exception>
        public void SetProtection(ProtectionParameters pp)
        {
            // A null argument is rejected before anything is queued.
            pp = pp ?? throw new ArgumentNullException(nameof(pp));
            this.QueueEvent(new ProtectionEvent(pp)).WaitAndValidate();
        }

        #endregion
        #region State machine events -------------------------------------------------

        /// <summary>Executes the state changed action.</summary>
        /// <param name="sold">The sold.</param>
        /// <param name="snew">The new Snew.</param>
        protected override void OnStateChanged(StateBase sold, StateBase snew)
        {
            // Keeps the physical file open in every IContainerOpen state. Entering such a state
            // only checks the file, because ProcessOpenPhysical or ProcessConsolidateBegin opened
            // it beforehand; leaving one closes the file.
            base.OnStateChanged(sold, snew);
            bool openold = sold is IContainerOpen;
            bool opennew = snew is IContainerOpen;
            if (!openold & opennew)
            {
                this.CheckPhysicalFile();
                return;
            }
            if (openold && !opennew)
            {
                this.ClosePhysicalFile();
            }
        }

        /// <summary>Executes the enter state action.</summary>
        /// <param name="snew">The new Snew.</param>
        protected override void OnEnterState(StateBase snew)
        {
            // Each state queues the event that drives its next step instead of working inline, so
            // that work runs as a separate event after this transition has finished.
            base.OnEnterState(snew);
            if (snew is Opening)
            {
                this.QueueEvent(new OpenPhysicalEvent());
                return;
            }
            if (snew is Loading)
            {
                // The counter restarts so Load can rebuild it from the stored file headers.
                _lastfileindex = 0;
                this.QueueEvent(new LoadEvent());
                return;
            }
            if (snew is Ready)
            {
                // Open requests parked during Opening and Loading go back on the queue and reach
                // OpenWork now that the state is Ready.
                _openwaiters.Requeue(e => this.QueueEvent(e));
                return;
            }
            if (snew is Consolidating)
            {
                this.QueueEvent(new ConsolidateTriggerEvent());
                return;
            }
            if (snew is Failed failed)
            {
                this.Warning(true, "E4244-09: BDCS container " + this.ContainerKey.Quote() + " failed [" + failed.Error.GetType().Name + "]: " + failed.Error.Message, failed.Error);
                // Parked Open requests are released with the failure instead of waiting forever.
                _openwaiters.Complete(failed.Error, null);
            }
        }

        /// <summary>
        /// Closed is not an IContainerOpen state, so this transition closes the physical file.
        /// ConsolidateOnClose is false, so no consolidation is queued.
        /// </summary>
        private void OnAllFilesClosed()
        {
            this.SetState(new Closed());
            if (this.ConsolidateOnClose)
            {
                this.QueueEvent(new ConsolidateBeginEvent());
            }
        }

        #endregion
        #region Handlers (with macro-states) -----------------------------------------

        /// <summary>
        /// In any state other than Initial or Closed, Mount succeeds without doing anything.
        /// </summary>
        private void ProcessMount(MountEvent e)
        {
            Exception error = null;
            if (this.State is Initial || this.State is Closed)
            {
                this.SetState(new Opening());
            }
            e.Complete(error);
        }

        private void ProcessOpen(OpenEvent e)
        {
            // handled becomes true when the request is parked or when OpenWork completes it
            // itself, so the event is never completed twice. In every other case it completes
            // below, carrying the error if one was thrown.
            bool handled = false;
            Exception error = null;
            try
            {
                // Both branches can act in one call: Initial or Closed becomes Opening, and the
                // next test then parks the request.
                if (this.State is Initial || this.State is Closed)
                {
                    this.SetState(new Opening());
                }
                if (this.State is Opening || this.State is Loading)
                {
                    _openwaiters.Enqueue(e);
                    handled = true;
                }
                else if (this.State is Ready)
                {
                    handled = this.OpenWork(e);
                }
                else
                {
                    // Failed, Consolidating, Final and other states refuse Open.
                    throw new InvalidOperationException($"E4243-10: open not allowed in state [{this.State}].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (!handled)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// The file must be opened before Loading is set, because OnStateChanged checks it on
        /// entering an open state. Any exception becomes an ErrorEvent, which moves the container
        /// to Failed.
        /// </summary>
        private void ProcessOpenPhysical(OpenPhysicalEvent e)
        {
            try
            {
                if (this.State is Opening)
                {
                    this.OpenPhysicalFile();
                    this.SetState(new Loading());
                    return;
                }
                this.ReportUnhandledEvent(e);
            }
            catch (Exception error)
            {
                this.QueueEvent(new ErrorEvent(error));
            }
        }

        private void ProcessLoad(LoadEvent e)
        {
            try
            {
                if (this.State is Loading)
                {
                    // Load enumerates the whole header iterator synchronously and then queues
                    // HeadersEvent.
                    this.Load(this.ValidateHeaders());
                    return;
                }
                this.ReportUnhandledEvent(e);
            }
            catch (Exception error)
            {
                // Loading errors are logged with a stack trace and then routed to Failed, which
                // releases any parked Open calls with the error.
                this.Warning(true, "E4243-14: BDCS container " + this.ContainerKey + " loading failed [" + error.GetType().Name + "]: " + error.Message, Log.GetStackTrace());
                this.QueueEvent(new ErrorEvent(error));
            }
        }

        private void ProcessHeaders(HeadersEvent e)
        {
            // Ends loading. With consolidation disabled, the only outcome is Ready, whatever
            // ShouldConsolidate says.
            if (this.State is Loading)
            {
                if (e.ShouldConsolidate && this.IsConsolidationEnabled)
                {
                    this.SetState(new Consolidating(new Ready()));
                    return;
                }
                this.SetState(new Ready());
                return;
            }
            this.ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Reads are allowed only in Ready. Any error, including the wrong state, reaches the
        /// caller through e.Complete.
        /// </summary>
        private void ProcessRead(ReadEvent e)
        {
            Exception error = null;
            try
            {
                if (this.State is Ready)
                {
                    this.ReadWork(e);
                }
                else
                {
                    throw new InvalidOperationException($"E4243-17: container read fails in state [{this.State}].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            e.Complete(error);
        }

        /// <summary>
        /// Writes are allowed only in Ready, so writes made during loading or consolidation fail
        /// instead of waiting.
        /// </summary>
        private void ProcessWrite(WriteEvent e)
        {
            Exception error = null;
            try
            {
                if (this.State is Ready)
                {
                    this.WriteWork(e);
                }
                else
                {
                    throw new InvalidOperationException($"E4243-18: container write fails in state [{this.State}].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            e.Complete(error);
        }

        /// <summary>
        /// With IsConsolidationEnabled false, the first check always throws and the event completes
        /// with that error. Otherwise a Closed container has its physical file reopened first,
        /// because Consolidating is an open state and OnStateChanged requires the file.
        /// </summary>
        private void ProcessConsolidateBegin(ConsolidateBeginEvent e)
        {
            bool handled = false;
            Exception error = null;
            try
            {
                if (!this.IsConsolidationEnabled)
                {
                    throw new InvalidOperationException($"E4328-32: consolidation disabled.");
                }
                if (this.State is ICanConsolidate)
                {
                    if (!(this.State is IContainerOpen))
                    {
                        this.OpenPhysicalFile();
                    }
                    this.SetState(new Consolidating(this.State));
                }
                else
                {
                    throw new InvalidOperationException($"E4243-18: container cannot consolidate in state [{this.State}].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (!handled)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// Runs the consolidation on entry to Consolidating. ConsolidateGuarded turns its own
        /// errors into an ErrorEvent.
        /// </summary>
        private void ProcessConsolidateTrigger(ConsolidateTriggerEvent e)
        {
            try
            {
                if (this.State is Consolidating)
                {
                    this.ConsolidateGuarded();
                    return;
                }
                this.ReportUnhandledEvent(e);
            }
            catch (Exception error)
            {
                this.QueueEvent(new ErrorEvent(error));
            }
        }

        private void ProcessConsolidateEnd(ConsolidateEndEvent e)
        {
            // Returns to the state saved when consolidation began. When that is Closed,
            // OnStateChanged closes the physical file again.
            if (this.State is Consolidating consolidation)
            {
                this.SetState(consolidation.Previous);
                return;
            }
            this.ReportUnhandledEvent(e);
        }

        private void ProcessProtection(ProtectionEvent e)
        {
            Exception error = null;
            try
            {
                // In Initial, the preset is stored before ProtectionApply first touches
                // Protection, so the lazily built instance is created with this method.
                if (this.State is Initial)
                {
                    // Remember preferences for later.
                    _securitymethodpreset = e.P.Method;

                    this.ProtectionApply(e);
                }
                else if (this.State is ICanProtect)
                {
                    // Besides remember, change container right away.
                    this.ProtectionWork(e);
                }
                else
                {
                    throw new InvalidOperationException($"E4245-06: container can not protect in state [{this.State}].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            e.Complete(error);
        }

        /// <summary>
        /// Close is accepted in any state, and CloseWork alone decides whether the file belongs
        /// here.
        /// </summary>
        private void ProcessClose(CloseEvent e)
        {
            Exception error = null;
            try
            {
                this.CloseWork(e);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            e.Complete(error);
        }

        /// <summary>
        /// Queued by Dispose. A repeated dispose leaves Final unchanged.
        /// </summary>
        private void ProcessDispose(DisposeEvent e)
        {
            if (!(this.State is Final))
            {
                this.SetState(new Final());
            }
        }

        /// <summary>
        /// Only the first error is kept; later ErrorEvents are ignored while the container is
        /// Failed.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if (!(this.State is Failed))
            {
                this.SetState(new Failed(e.Error));
            }
        }

        #endregion
        #region Businesses Logic -----------------------------------------------------

        /// <summary>Creates the block device file.</summary>
        /// <param name="filename">   The filename.</param>
        /// <param name="fileindex">  The fileindex.</param>
        /// <param name="character">  The character.</param>
        /// <returns>A BlockDeviceFile.</returns>
        private BlockDeviceFile CreateBlockDeviceFile(string filename, int fileindex, DeviceKind character)
        {
            // Only TEMP yields a TemporaryBlockDeviceFile. Every other kind is persistent and
            // keeps its characteristic.
            return character == DeviceKind.TEMP ? new TemporaryBlockDeviceFile(this, filename, fileindex) : new PersistentBlockDeviceFile(this, filename, fileindex, character);
        }

        /// <summary>Opens physical file.</summary>
        private void OpenPhysicalFile()
        {
            // Requires that no physical file is already open, so an existing handle is never
            // overwritten.
            this.Check(_physicalfile == null);
            _physicalfile = this.ValidatePhysicalFileStream();
            this.Trace(this.Verbose, $"M4294-01: BDCS open {this.PhysicalPath.Quote()} ({_physicalfile.Length} bytes).");
        }

        /// <summary>Check physical file.</summary>
        private void CheckPhysicalFile()
        {
            this.Check(_physicalfile != null);
        }

        /// <summary>Closes physical file.</summary>
        private void ClosePhysicalFile()
        {
            // Errors while closing are only warned about. Both fields are cleared regardless, so a
            // later OpenPhysicalFile passes its null check.
            try
            {
                this.Trace(this.ShowPhysicalFile, $"M4243-12: BDCS container {this.PhysicalPath.Quote()} closing ...");
                _physicalfile?.Close();
                _protectedstream?.Close();
            }
            catch (Exception error)
            {
                this.Warning(true, "W4243-12: physical file closing error.", error);
            }
            _protectedstream = null;
            _physicalfile = null;
        }

        /// <summary>
        /// A new name gets the next index, is registered in both dictionaries, and has a FileHeader
        /// appended so a later Load recreates it. An existing name returns the same object and must
        /// have the same characteristic. The event is completed here, and the true result tells
        /// ProcessOpen not to complete it again.
        /// </summary>
        private bool OpenWork(OpenEvent e)
        {
            string filename = e.FileName;
            DeviceKind character = e.Characteristics;
            if (!_filesbyname.TryGetValue(filename, out BlockDeviceFile file))
            {
                file = this.CreateBlockDeviceFile(filename, ++_lastfileindex, character);
                _filesbyindex.Add(file.FileIndex, file);
                _filesbyname.Add(filename, file);
                this.WriteBlock(new FileHeader(file.FileIndex, filename, character));
                this.Trace(this.Verbose, $"M4225-14: BDCS file #{file.FileIndex} name {filename.Quote()} created.");
            }
            else
            {
                this.Check(character == file.Characteristic, "E4225-13: attempt to open file with difference characteristics.");
            }
            e.Result = file;
            e.Complete(null);
            return true;
        }

        /// <summary>Closes the given e.</summary>
        /// <param name="e">A CloseEvent to process.</param>
        private void CloseWork(CloseEvent e)
        {
            // TryGetValue leaves otherfile null for an unknown index, so a foreign file or one
            // already closed fails the check.
            BlockDeviceFile file = e.File;
            _filesbyindex.TryGetValue(file.FileIndex, out BlockDeviceFile otherfile);
            this.Check(file == otherfile, "E4243-09: file does not belong to container.");
            _filesbyindex.Remove(file.FileIndex);
            _filesbyname.Remove(file.Name);
            // Closing the last open file moves the container to Closed, which also closes the
            // physical file.
            if (_filesbyindex.Count == 0)
            {
                this.OnAllFilesClosed();
            }
        }

        /// <summary>Reads the given e.</summary>
        /// <param name="e">A ReadEvent to process.</param>
        private void ReadWork(ReadEvent e)
        {
            ReadIO(e.IO, e.Data);
            this.TraceRead(e.File, e.Data);
        }

        /// <summary>Reads.</summary>
        /// <param name="io">  The io.</param>
        /// <param name="data">Information describing the.</param>
        private void ReadIO(IOParameters io, DataBlock data)
        {
            this.Check(this.IsProcessing);
            // The payload begins after the block's header, and the requested offset is taken
            // relative to the block's LBA: with CP 0x100, HeaderLength 0x20, LBA 0x1000 and
            // FileOffset 0x1010, the position is 0x130.
            this.UnderlayStream.Position = data.CP + data.HeaderLength + (io.FileOffset - data.LBA);
            BlockDeviceFOP.Read(this.UnderlayStream, io);
        }

        private void WriteWork(WriteEvent e)
        {
            IOParameters p = e.IO;
            BlockDeviceFile file = e.File;
            byte[] buffer;
            // Data passed by unmanaged pointer is copied into a managed array first; otherwise the
            // caller's managed buffer is used.
            if (IntPtr.Zero != p.BufferPtr)
            {
                buffer = new byte[p.Length];
                Marshal.Copy(p.BufferPtr, buffer, 0, p.Length);
            }
            else
            {
                buffer = p.Buffer;
            }
            // CP is not set here, and the block records the file offset as LBA.
            DataBlock data = new DataBlock
            {
                FileIndex = file.FileIndex
                , Length = p.Length
                , LBA = p.FileOffset
                , TS = ++_lastblockts
            };
            this.TraceWrite(file, data, buffer);
            // Appending is the only way data is stored, so rewriting an offset adds a newer block
            // with a higher TS and keeps the older one in the log.
            this.WriteBlock(data, buffer);
            e.Result = data;
        }

        #endregion
        #region Mechanical work ------------------------------------------------------

        /// <summary>
        /// Replays the headers in log order, so a data block must come after the FileHeader of its
        /// file. count holds the number of file headers accepted, and zero is passed on as
        /// ShouldConsolidate.
        /// </summary>
        private void Load(IEnumerable<BlockHeader> headers)
        {
            int count = 0;
            foreach (BlockHeader header in headers)
            {
                switch (header)
                {
                    // Starting blocks carry nothing to rebuild in memory.
                    case StartingBlock _:
                        break;
                    case FileHeader file:
                        // A file header whose index is already registered is warned about and
                        // skipped, so the first occurrence wins.
                        if (!_filesbyindex.ContainsKey(file.FileIndex))
                        {
                            this.LoadFileHeader(file);
                            _lastfileindex = Math.Max(_lastfileindex, file.FileIndex);
                            count++;
                            break;
                        }
                        else
                        {
                            this.Warning(true, "W4244-10: BDCS duplicated file-header ignored.");
                            break;
                        }
                    case DataBlock data:
                        this.LoadData(data);
                        // New blocks continue the time stamps found, so they count as newer.
                        _lastblockts = (int)Math.Max(_lastblockts, data.TS);
                        break;
                    default:
                        throw new NotSupportedException($"E4193-10: BDCS block [{header}] was not supported.");
                }
            }
            // Queued instead of setting Ready directly, so the state change runs as its own event
            // after loading.
            this.QueueEvent(new HeadersEvent(count == 0));
        }

        private void LoadFileHeader(FileHeader fileheader)
        {
            BlockDeviceFile file = this.CreateBlockDeviceFile(fileheader.FileName, fileheader.FileIndex, fileheader.Characteristic);
            // Dictionary.Add throws when the name is already registered. Such an exception ends in
            // ProcessLoad's handler and moves the container to Failed.
            _filesbyname.Add(file.Name, file);
            _filesbyindex.Add(file.FileIndex, file);
            this.Trace(this.ShowLoading, $"M4193-09: file {file.Name.Quote()} added.");
        }

        private void LoadData(DataBlock data)
        {
            // An index with no registered file throws, which fails the whole load.
            if (_filesbyindex.TryGetValue(data.FileIndex, out BlockDeviceFile file))
            {
                if (file is PersistentBlockDeviceFile persistentblockdevicefile)
                {
                    // The block is inserted into the file's segment map, which later tells reads
                    // which stored block holds each range.
                    persistentblockdevicefile.Map.Insert(data);
                    return;
                }
                this.Check(false, "E4227-03: cannot load blocks into temporary file.");
                return;

            }
            throw new ApplicationException($"E4193-26: data block [{data}] bad file-index.");
        }

        #endregion
        #region Low-level IO work ----------------------------------------------------

        /// <summary>
        /// Appends the serialized header, and the payload when given, at the end of the current
        /// underlay stream, then flushes after every block.
        /// </summary>
        private void WriteBlock(BlockHeader block, byte[] data = null)
        {
            this.Check(this.IsProcessing);

            // always append
            this.UnderlayStream.Seek(0L, SeekOrigin.End);
            BlockSerializer.Serialize(this.UnderlayStream, block, data);
            // Flushing after each append hands the bytes to the file before the request completes.
            this.UnderlayStream.Flush();

            if (this.ShowBlockWrite)
            {
                Log.Create(LogSeverity.network)
                    .WithHeader($"M4193-14: <==== {(this.UnderlayStream is ProtectedFileStream ? '$' : '@')}{block.CP:X8} [{block}] {data?.Length} ({this.UnderlayStream.Position})")
                    .WithFormattedData(block)
                    .Submit();
            }
        }
        #endregion
        #region Consolidation work ---------------------------------------------------

        /// <summary>
        /// Protection cryptograms are generated before the rewrite. Any error in either step
        /// becomes an ErrorEvent, which moves the container to Failed.
        /// </summary>
        private void ConsolidateGuarded()
        {
            try
            {
                this.Trace(this.ShowConsolidate, $"M4244-13: container {this.ContainerKey} consolidating with {_filesbyindex.Count} file(s) open ...");
                this.Protection.GenerateCryptograms();
                this.ConsolidateWork();
            }
            catch (Exception error)
            {
                this.QueueEvent(new ErrorEvent(error));
            }
        }

        /// <summary>
        /// Rebuilds the log into a temporary file: protection headers go first in the clear, then a
        /// protected section with starting blocks, file headers and one run of merged data blocks
        /// per file. Every data block is routed into a per-file map, and only the maps' merged
        /// output is written. The new file is then swapped in, the maps are reloaded, and
        /// ConsolidateEndEvent restores the previous state.
        /// </summary>
        private void ConsolidateWork()
        {
            this.Check(this.IsProcessing);
            this.Check(this.IsOpen);
            var entries = new SortedDictionary<int, ConsolidationEntry>();

            // 1. Determine temporary filename and open it
            string consolidationtemporaryfilename = this.ValidateConsolidationTemporaryFile();

            // 2. Go through counter and retrieve blocks
            BlockHeader[] counterblocks = this.ValidateHeaders().ToArray();
            // FileMode.CreateNew fails if the temporary file exists, which is why
            // ValidateConsolidationTemporaryFile deletes any file left over.
            using (FileStream fileStream = File.Open(consolidationtemporaryfilename, FileMode.CreateNew))
            {
                // 3. Copy information as headers and blocks in order
                Stream destination = fileStream;

                // Key headers and the first verification header are written unprotected, so
                // ValidateHeaders can register them before it switches to the protected stream.
                if (this.IsProtected)
                {
                    // 3.1. Save protection methods and keys
                    this.Check(this.Protection != null, "E4245-09: protection required.");
                    foreach (ProtectionEntry entry in this.Protection.Entries)
                    {
                        this.ConsolidateWriteBlock(destination, entry.Header);
                    }

                    // 3.2. Save initial protection verification header
                    this.ConsolidateWriteBlock(destination, this.Protection.CreateVerificationHeader(1));

                    // 3.3. Switch target to protected stream going forward
                    destination = this.Protection.OpenStream(fileStream);
                }
                // Written through the protected stream, so it is the first header the reader meets
                // after the switch.
                if (this.IsProtected)
                {
                    // 3.2 Save final protection verification header
                    this.ConsolidateWriteBlock(destination, this.Protection.CreateVerificationHeader(2));
                }

                // 3.4. Save the rest
                foreach (BlockHeader header in counterblocks)
                {
                    switch (header)
                    {
                        case StartingBlock starter:
                            this.ConsolidateWriteBlock(destination, starter);
                            break;
                        case ProtectionVerificationHeader _:
                            // nothing: written above
                            break;
                        case FileHeader file:
                            // Each file gets a fresh map, keyed by index, so the SortedDictionary
                            // emits files in ascending index order.
                            entries[file.FileIndex] = new ConsolidationEntry(file);
                            this.ConsolidateWriteBlock(destination, file);
                            break;
                        case DataBlock datablock:
                            // The indexer throws when a data block comes before its file's header,
                            // so the log must list headers first.
                            entries[datablock.FileIndex].Map.Insert(datablock);
                            break;
                        default:
                            throw new NotSupportedException($"E4245-23: container block [{header}] was not accepted.");
                    }
                }
                // Files without any stored segment keep their header but get no data block.
                foreach (ConsolidationEntry entry in entries.Values)
                {
                    if (0 < entry.Count)
                    {
                        this.ConsolidateFile(destination, entry);
                    }
                }
            }

            // Runs after the using block has closed the temporary file, because the file is moved
            // on disk next.
            this.ConsolidateInstallReplacement(consolidationtemporaryfilename);

            this.ConsolidateReloadFiles();

            this.Trace(this.Verbose, $"R4244-14: container {this.ContainerKey} consolidation completed.");
            this.QueueEvent(new ConsolidateEndEvent());
        }

        /// <summary>
        /// Writes at the destination's current position, which lets ConsolidateFile overwrite a
        /// placeholder header after it resets Position.
        /// </summary>
        private void ConsolidateWriteBlock(Stream destination, BlockHeader header)
        {
            long cp = destination.Position;
            BlockSerializer.Serialize(destination, header, null);
            if (this.ShowBlockWrite)
            {
                Log.Create(LogSeverity.network)
                    .WithHeader($"M4245-20: <~~~~ {(destination is ProtectedFileStream ? '$' : '@')}{cp:X8}, {header.CP:X8} [{header}]")
                    .WithFormattedData(header)
                    .Submit();
            }
        }

        /// <summary>
        /// Open file objects are cleared, and when the previous state was Ready their maps are
        /// refilled from the new file. When it was Closed, no file may be open.
        /// </summary>
        private void ConsolidateReloadFiles()
        {
            Consolidating consolidation = this.State as Consolidating;
            this.Check(consolidation != null);
            foreach (BlockDeviceFile file in _filesbyindex.Values)
            {
                file.Clear();
            }

            // If the consolidation process was triggered by opening, we need to reinitiailize immediately.
            if (consolidation.Previous is Ready)
            {
                foreach (DataBlock datablock in this.ValidateHeaders().ToList().OfType<DataBlock>())
                {
                    if (_filesbyindex.ContainsKey(datablock.FileIndex))
                    {
                        this.LoadData(datablock);
                        continue;
                    }
                    this.Warning(true, "W4281-10: unexpected file index, ignored.");
                }
                return;
            }
            // A consolidation that began from Closed must have no files registered.
            this.Check(_filesbyindex.Count == 0);
        }

        /// <summary>
        /// The old container is kept as a backup whose name comes from Path.ChangeExtension with a
        /// unique base-36 time code and ".bak", so repeated runs do not collide. Then the temporary
        /// file takes its place and is reopened through the usual validation.
        /// </summary>
        private void ConsolidateInstallReplacement(string filename)
        {
            long before = _physicalfile.Length;
            _physicalfile.Close();

            string encoded = UniqueTimeSource.GetUniqueTime().EncodeBase36();
            string backupname = Path.ChangeExtension(this.PhysicalPath, encoded + ".bak");

            this.Trace(this.ShowConsolidate, $"M4244-08: container {this.ContainerKey} backup to {backupname.Quote()} ...");
            File.Move(this.PhysicalPath, backupname);

            this.Trace(this.ShowConsolidate, $"M4244-08: container {this.ContainerKey} move in {filename} ...");
            File.Move(filename, this.PhysicalPath);

            _physicalfile = this.ValidatePhysicalFileStream();

            long after = _physicalfile.Length;
            Log.CreateInformation().WithHeader($"M4245-03: container {this.ContainerKey} consolidated ({before} => {after}).").Submit();
        }

        /// <summary>
        /// The temporary file sits beside the container, with the extension changed to ".cda".
        /// </summary>
        private string ValidateConsolidationTemporaryFile()
        {
            string consolidationtemporaryfilename = Path.ChangeExtension(this.PhysicalPath, ".cda");
            this.Trace(this.Verbose, $"W4243-19: container {this.ContainerKey} consolidate into {consolidationtemporaryfilename} ...");
            if (File.Exists(consolidationtemporaryfilename))
            {
                this.Trace(this.Verbose, $"M4244-01: container {this.ContainerKey} found existing temporary file, deleting ...");
                File.Delete(consolidationtemporaryfilename);
            }
            return consolidationtemporaryfilename;
        }

        /// <summary>
        /// Merges a file's map into runs of contiguous offsets. A placeholder DataBlock with Length
        /// 0 is written, the data for each read instruction is copied after it, and at a gap or at
        /// the end the header is rewritten at its CP with the run's length. For example, reads at
        /// 0x0 (0x200 bytes), 0x200 (0x100) and 0x800 (0x100) give one block at LBA 0 with length
        /// 0x300 and one at LBA 0x800 with length 0x100.
        /// </summary>
        private void ConsolidateFile(Stream destination, ConsolidationEntry entry)
        {
            DataBlock writeblock = null;
            long LBA_delta = 0;

            // The range runs from the first segment's start to the last segment's limit, and gaps
            // inside it come back as instructions without content.
            long LBA_start = entry.Map.GetSegment(0).LBA;
            long LBA_limit = entry.Map.GetSegment(-1).LBALimit;
            this.Trace(this.ShowConsolidate, $"M4243-18: consolidate file {entry.Header.FileIndex} ({entry.Header.FileName}) {LBA_start:X8}..{LBA_limit:X8} {entry.Header.FileName}", entry.Map.ToDebugString());
            IEnumerator<ReadInstruction<DataBlock>> reader = entry.Map.Read(LBA_start, LBA_limit - LBA_start).GetEnumerator();
            ReadInstruction<DataBlock> howtoread;
            do
            {
                // a null instruction after the last one flushes the pending block
                howtoread = reader.MoveNext() ? reader.Current : null;
                if (howtoread != null)
                {
                    this.Trace(this.ShowConsolidate, $"M4244-03: read {howtoread.FileOffset:X8} {howtoread.ContentOffset:X8} {howtoread.Length:X6} {howtoread.Content}");
                }
                else
                {
                    this.Trace(this.ShowConsolidate, "M4244-04: terminator");
                }
                if (writeblock != null)
                {
                    // A run ends when the next instruction does not start at the current run's
                    // end, or when there are no more instructions.
                    if (howtoread == null || writeblock.LBA + LBA_delta != howtoread.FileOffset)
                    {
                        this.Check(0L < writeblock.CP, "E4245-16: non-zero block position expected.");
                        // LBA_delta holds the bytes copied into the current run, which become its
                        // final Length.
                        writeblock.Length = (int)LBA_delta;
                        destination.Position = writeblock.CP;
                        this.Trace(this.ShowConsolidate, $"M4244-17: rewrite @{writeblock.CP:X8} {writeblock} ...");
                        this.ConsolidateWriteBlock(destination, writeblock);
                        // After the header is patched, the stream returns to the end so the next
                        // run is appended.
                        destination.Seek(0L, SeekOrigin.End);
                        writeblock = null;
                        LBA_delta = 0L;
                    }
                }
                if (howtoread != null)
                {
                    if (writeblock == null)
                    {
                        // createnewdatablock
                        writeblock = new DataBlock
                        {
                            FileIndex = entry.Header.FileIndex,
                            LBA = howtoread.FileOffset,
                            Length = 0,
                            CP = destination.Position
                        };
                        // The placeholder reserves the header space. Its CP was recorded above so
                        // the header can be patched later.
                        this.ConsolidateWriteBlock(destination, writeblock);
                        LBA_delta = 0L;
                    }
                    // copydata
                    DataBlock block = howtoread.Content;
                    if (block != null)
                    {
                        // The source position is computed as in ReadIO: the block's CP, plus its
                        // header length, plus the offset of this piece inside the block.
                        this.UnderlayStream.Position = block.CP + block.HeaderLength + (howtoread.FileOffset - block.LBA);
                        this.Check(this.UnderlayStream.Position + howtoread.Length <= this.UnderlayStream.Length, $"E4293-11: stream length insufficient ({this.UnderlayStream.Position + howtoread.Length:X6}..{this.UnderlayStream.Length:X6}).");
                        this.Check(this.UnderlayStream.CopySection(destination, howtoread.Length));
                    }
                    else
                    {
                        // A range with no stored content is written out as zeros.
                        BlockDeviceFOP.ZeroSection(destination, (int)howtoread.Length);
                    }
                    LBA_delta += howtoread.Length;
                }
            }
            while (howtoread != null);
        }
        #endregion
        #region Protection work ------------------------------------------------------

        private void ProtectionWork(ProtectionEvent e)
        {
            // Only consolidation rewrites the contents under a key the container does not hold
            // yet. While it is disabled such a key is refused here, as the queued consolidation
            // would fail with nobody waiting for it.
            if (!this.IsConsolidationEnabled && !this.Protection.Entries.Any(p => p.KeyIdentifier == e.P.KeyIdentifier))
            {
                throw new InvalidOperationException("E4245-07: container protection cannot change while consolidation is disabled.");
            }
            // A change to the protection set queues a consolidation with no caller waiting for it.
            if (this.ProtectionApply(e))
            {
                this.QueueEvent(new ConsolidateBeginEvent());
            }
        }

        /// <summary>
        /// Only "add", or no action at all, is accepted. The result reports whether Protection.Add
        /// changed anything.
        /// </summary>
        private bool ProtectionApply(ProtectionEvent e)
        {
            string abr = e.P.Action;
            bool changed = false;
            switch (abr)
            {
                case "add":
                case null:
                    changed |= this.Protection.Add(e.P);
                    break;
                default:
                    throw new ArgumentException($"E4245-05: container protection action {abr.Quote()} was not supported.");
            }
            return changed;
        }

        #endregion
        #region Helpers --------------------------------------------------------------
        /// <summary>
        /// Returns the live value collection, which reflects later opens and closes.
        /// </summary>
        private IEnumerable<BlockDeviceFile> GetFiles()
        {
            return _filesbyindex.Values;
        }

        /// <summary>
        /// Holds one file's header and a fresh segment map during consolidation. Count is the map's
        /// segment count, and a file whose count is zero gets no data block.
        /// </summary>
        private class ConsolidationEntry
        {
            public BlockDeviceSegmentMap Map { get; }

            public FileHeader Header { get; }

            public int Count => this.Map.SegmentCount;

            public ConsolidationEntry(FileHeader fileheader)
            {
                this.Header = fileheader;
                this.Map = new BlockDeviceSegmentMap();
            }
        }

        #endregion
        /// <summary>
        /// Shared by all containers and advanced only through Interlocked.Increment in the
        /// constructor.
        /// </summary>
        static int _idseed;
    }
}
