/*
 * Keeps a backup file of replication frames, and drives both reading and appending through an
 * event-driven state machine. Open moves the object from Initial to Loading, where frame headers
 * are scanned into a collection ordered by timestamp; a LoadedEvent then brings it to Idle, which
 * completes the Open tasks that are waiting. From Idle, Write enters Writing and buffers records
 * in a FrameState. An effective trailer appends the buffered frame to the file, and a
 * WriteCompleteEvent returns the object to Idle. GetRecords reads records back by frame position,
 * and only while Idle. Errors move the object to Failed, and Close or Dispose moves it to Final;
 * both complete the pending waiters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Common;
using Common.Statistics;
using Common.Stateful;
using DRATAVEL.Converters;
using DRATAVEL.Diagnostics;
using DRATAVEL.Exceptions;
using DRATAVEL.Replication.Data;
using Serialization.S4450;

namespace DRATAVEL.Replication
  {
  /// <summary>
  /// The backup file can be instantiated to read records from
  /// the backup file for restoring the repository, possibly including
  /// the content files. This type of machine is used when a
  /// <see cref="RestoreTransaction"/> is created. It can also be
  /// instantiated to accept all replication records as they are
  /// created. In this mode, the machine creates a backup from the
  /// records fed to the machine. The second form of instantiation
  /// is done when a <see cref="BackupTransaction"/> starts
  /// operation. This class covers both aspects.
  /// </summary>
  public class CUBE4711BackupFile
      : StatefulObject,
        IStorageBackupFile
    {
    /// <summary>
    /// Written as UTF-8 bytes at the start of a new file and compared with the first sizeof(uint)
    /// bytes read back, so its UTF-8 form must stay exactly four bytes long.
    /// </summary>
    public const string FileTag = "CuuB";
    /// <summary>
    /// Shared by all instances for every record read and written; the loader only understands what
    /// this serializer produced.
    /// </summary>
    protected static readonly IS4450Serializer Serializer = new CUBE4711ReplicationSerializer();

    #region State-Event Machine: State Definitions
    /// <summary>
    /// Entered from Initial by an OpenEvent; entering it runs LoadWork, which reports back with a
    /// LoadedEvent or an ErrorEvent.
    /// </summary>
    private class Loading
        : StateBase
      {
      } // Loading

    /// <summary>
    /// The only state that accepts Write and GetRecords; entering it completes every queued Open
    /// waiter successfully.
    /// </summary>
    private class Idle
        : StateBase
      {
      } // Idle

    /// <summary>
    /// Carries the WriteEvent that caused the transition, so OnEnterState can hand it to WriteWork.
    /// </summary>
    private class Writing
        : StateBase
      {
      public WriteEvent Trigger;

      public Writing(WriteEvent e)
        {
        Trigger = e;
        } // Writing
      } // Writing

    /// <summary>
    /// Holds the exception so that entering this state can complete the pending Open and Write
    /// waiters with it.
    /// </summary>
    private class Failed
        : StateBase
      {
      public Failed(Exception error)
        {
        Error = error;
        } // Failed

      public Exception Error { get; }
      } // Failed

    /// <summary>
    /// Its task completes at once for an error or a repeated open in Idle; otherwise it is queued
    /// and completed when Idle, Failed or Final is entered.
    /// </summary>
    private class OpenEvent
        : WaitableEventTaskBase<int>
      {
      public OpenEvent(string fileName)
        {
        FileName = fileName;
        } // OpenEvent

      public string FileName { get; }
      } // OpenEvent

    private class CloseEvent
        : WaitableEventTaskBase<int>
      {
      } // CloseEvent

    /// <summary>
    /// Carries the loaded frames from LoadWork to ProcessLoaded, so the switch to Idle happens in
    /// an event handler rather than inside OnEnterState.
    /// </summary>
    private class LoadedEvent
        : EventBase
      {
      public LoadedEvent(ReplicationFrameCollection frames)
        {
        Frames = frames;
        } // LoadedEvent

      public ReplicationFrameCollection Frames { get; }
      } // LoadedEvent

    /// <summary>
    /// Its task is queued in the write waiters and completed by WriteCompleteEvent, or with an
    /// error on Failed or Final.
    /// </summary>
    private class WriteEvent
        : WaitableEventTaskBase<int>
      {
      public ReplicationReadResult ReadResult;

      public WriteEvent(ReplicationReadResult records)
        {
        ReadResult = records;
        } // WriteEvent
      } // WriteEvent

    /// <summary>
    /// Keeps the trigger so ProcessWriteComplete can take the trailer from the original read
    /// result.
    /// </summary>
    private class WriteCompleteEvent
        : EventBase
      {
      public WriteCompleteEvent(WriteEvent trigger)
        {
        Trigger = trigger;
        } // WriteCompleteEvent

      public WriteEvent Trigger { get; }
      } // WriteCompleteEvent

    /// <summary>
    /// Completed synchronously by ProcessRead, with Result set before completion.
    /// </summary>
    private class ReadEvent
        : WaitableEventTaskBase<ReplicationReadParameters, ReplicationWriteParameters>
      {
      public ReadEvent(ReplicationReadParameters p)
          : base(p)
        {
        } // ReadEvent
      } // ReadEvent

    private class ErrorEvent
        : EventBase
      {
      public ErrorEvent(Exception error)
        {
        Error = error;
        } // ErrorEvent

      public Exception Error { get; }
      } // ErrorEvent
    #endregion // State-Event Machine: State Definitions

    #region State-Event Machine: Replication Frame Class Family
    /// <summary>
    /// PositionStart is the file offset where the frame's header records begin, and PositionLimit
    /// is the offset just past its content; ReadWork reads from the first start to the last limit
    /// of a range.
    /// </summary>
    private abstract class ReplicationFrame
        : IReplicationFrame
      {
      #region Fields
      public long PositionStart;
      public long PositionLimit;
      #endregion // Fields

      #region Properties
      public ReplicationHeader Header { get; protected set; }
      #endregion // Properties

      #region IReplicationFrame Implementation
      /// <summary>
      /// Both timestamps read through Header, so a frame needs a header before they are used.
      /// </summary>
      public DateTime AfterRTS => Header.AfterRTS;
      public DateTime LastRTS => Header.LastRTS;
      public ReplicationTrailer Trailer { get; set; }
      public object[] HeaderRecords { get; protected set; }
      public abstract string Origin { get; }
      #endregion // IReplicationFrame Implementation
      } // ReplicationFrame

    /// <summary>
    /// Built while scanning an existing file; a null header-record list gives null HeaderRecords,
    /// which LoadHeaderRecords tolerates.
    /// </summary>
    private class ReplicationFrameFromFile
      : ReplicationFrame
      {
      public ReplicationFrameFromFile(
        ReplicationHeader header,
        long position,
        long limit,
        List<object> headerecords)
        {
        Header = header;
        HeaderRecords = headerecords?.ToArray();
        PositionStart = position;
        PositionLimit = limit;
        } // ReplicationFrameFromFile

      #region Overrides of ReplicationFrame
      public override string Origin => "FILE";
      #endregion // Overrides of ReplicationFrame
      } // ReplicationFrameFromFile

    /// <summary>
    /// Built by WriteFrameCommit for a frame appended in this session; positions are filled in
    /// after writing and HeaderRecords stays null.
    /// </summary>
    private class ReplicationFrameFromCatalog
      : ReplicationFrame
      {
      public ReplicationFrameFromCatalog(ReplicationHeader header)
        {
        Header = header;
        } // ReplicationFrameFromCatalog

      #region Overrides of ReplicationFrame
      public override string Origin => "DB";
      #endregion // Overrides of ReplicationFrame
      } // ReplicationFrameFromCatalog

    /// <summary>
    /// Frames keyed by normalized AfterRTS, so enumeration runs in timestamp order; LastRTS tracks
    /// the end of the chain.
    /// </summary>
    private class ReplicationFrameCollection
      {
      private readonly SortedList<DateTime, ReplicationFrame> _map;

      public ReplicationFrameCollection()
        {
        _map = new SortedList<DateTime, ReplicationFrame>();
        } // ReplicationFrameCollection

      public int Count => _map.Count;
      public IEnumerable<ReplicationFrame> Frames => _map.Values;

      public BackupFileHeader Header { get; private set; }

      /// <summary>
      /// The frame with the highest key, or null when the collection is empty.
      /// </summary>
      public ReplicationFrame LastFrame => _map.Values.LastOrDefault();


      /// <summary>
      /// Starts at default(DateTime), so the first frame added must have a normalized AfterRTS of
      /// default, which is the case FrameState flags as IsFirstHeader.
      /// </summary>
      public DateTime LastRTS { get; private set; }


      public void SetHeader(BackupFileHeader header)
        {
        Header = header;
        } // SetHeader

      /// <summary>
      /// Enforces a gap-free chain: each frame's normalized AfterRTS must equal the LastRTS of the
      /// frame before it. Example: adding (default→T1) passes because LastRTS is default and sets
      /// LastRTS to T1; (T1→T2) then passes, while a frame starting at T3 throws E5134-23.
      /// </summary>
      public void AddFrame(ReplicationFrame frame)
        {
        DateTime key = DateTimeConverter.NormalizeTimestamp(frame.Header.AfterRTS);
        Check(default != frame.LastRTS, "E5134-22: RTS missing.");
        Check(LastRTS == key, "E5134-23: RTS sequence.");
        // The indexer replaces an existing entry with the same key instead of throwing.
        _map[key] = frame;
        LastRTS = frame.LastRTS;
        } // AddFrame

      /// <summary>
      /// Returns frames whose key lies in the half-open range [after, before); a default before
      /// means no upper bound, so (default, default) yields every frame. Example: with keys
      /// default, T1 and T2, GetFrames(T1, T2) yields only the T1 frame.
      /// </summary>
      public IEnumerable<ReplicationFrame> GetFrames(DateTime after, DateTime before)
        {
        if (default == before) { before = DateTime.MaxValue; }
        foreach (KeyValuePair<DateTime, ReplicationFrame> kvp in _map)
          {
          if (after <= kvp.Key && kvp.Key < before) { yield return kvp.Value; }
          }
        } // GetFrames

      /// <summary>
      /// Flushes out all objects from the collection. This is
      /// important when the collection is used in a failed machine
      /// context and otherwise left for garbage collection, which
      /// may defer any reasonable disposition of the content files
      /// that are owned by some of the replication frames.
      /// </summary>
      public void Clear() { _map.Clear(); }
      } // ReplicationFrameCollection

    /// <summary>
    /// Contains the state of the backup-file buffering of frames and
    /// threads inline records for different purposes. Each frame data
    /// is buffered such that there is the option to revert all new data
    /// if the transaction fails for whatever administrative reason.
    /// Frames are dumped to the file as complete frames, including the
    /// header, the inline content, the records, and the trailer.
    /// To prevent unnecessary disk writes to the backup repository,
    /// empty frames are not written to the backup repository and
    /// aborted frames, e.g., rollback operation, do not write anything
    /// and therefore preserve the identity of the last header.
    /// A header must not be NULL, records must be non-empty but may
    /// include null records, and the supplemental header records and
    /// the supplemental records may be empty collections.
    /// Note that the frame header plus the supplemental header
    /// records are aggregated into a collection.
    /// </summary>
    private sealed class FrameState : IDisposable
      {
      /// <summary>
      /// Lazy, so a frame that receives no data never allocates a stream, and IsEmptyBuffer treats
      /// an uncreated buffer as empty.
      /// </summary>
      private readonly Lazy<MemoryStream> _framebuffer;
      /// <summary>
      /// The frame header is always the first element; binding records found during writing are
      /// appended after it.
      /// </summary>
      private readonly List<ReplicationRecord> _headerecords;
      /// <summary>
      /// Set once through SetTrailer; PrepareWrite requires it.
      /// </summary>
      private ReplicationTrailer _frametrailer = null;
      private ReplicationHeader _frameheader;

      public FrameState(ReplicationHeader header)
        {
        _frameheader = header;
        _framebuffer = new Lazy<MemoryStream>(() => new MemoryStream());
        // Marks the frame as the start of the chain when its normalized AfterRTS is default,
        // matching the collection's initial LastRTS.
        _frameheader.IsFirstHeader =
          default == DateTimeConverter.NormalizeTimestamp(_frameheader.AfterRTS);
        _headerecords = new List<ReplicationRecord>
          {
          _frameheader
          };
        } // FrameState

      /// <summary>
      /// Reading this property creates the memory stream on first access.
      /// </summary>
      public Stream Buffer => _framebuffer.Value;

      public IEnumerable<ReplicationRecord> HeaderRecords => _headerecords;

      /// <summary>
      /// Ensures ContentBindings is queried at most once per frame.
      /// </summary>
      public bool WasLocalBindingInquired { get; set; }


      /// <summary>
      /// Disposes the stream only if it was created, so disposal never allocates one.
      /// </summary>
      public void Dispose()
        {
        if (_framebuffer.IsValueCreated)
          { _framebuffer.Value.Dispose(); }
        } // Dispose

      private bool IsEmptyBuffer() => !_framebuffer.IsValueCreated || 0 == _framebuffer.Value.Length;

      /// <summary>
      /// Null or empty input is ignored.
      /// </summary>
      public void AddHeaderRecords(IEnumerable<ReplicationRecord> records)
        {
        if (records != null && records.Any())
          { _headerecords.AddRange(records); }
        } // AddHeaderRecords

      /// <summary>
      /// A second call throws E5134-08, and the trailer must be effective. The return value tells
      /// WriteWork whether to serialize the trailer: an empty buffer stays empty, so PrepareWrite
      /// later returns null and nothing is appended.
      /// </summary>
      public bool SetTrailer(ReplicationTrailer trailer)
        {
        Check(null == _frametrailer, "E5134-08: bad sequence.");
        Check(trailer.IsEffective, "E5134-13: bad trailer argument.");
        _frametrailer = trailer;
        return !IsEmptyBuffer();
        } // SetTrailer

      /// <summary>
      /// For a non-empty buffer, fills in the header's content length, checksum, LastRTS and
      /// header-record count, then returns it; for an empty buffer it returns null, and
      /// WriteFrameCommit then skips the file. Example: a header plus two binding records gives a
      /// NumberOfHeaderRecords of 3, so the loader reads 2 records after the header.
      /// </summary>
      public ReplicationHeader PrepareWrite()
        {
        ReplicationHeader rrh = null;
        Check(null != _frametrailer, "E5134-08: bad sequence.");
        Check(0 < _headerecords.Count, "E5134-08: bad record count.");
        if (!IsEmptyBuffer())
          {
          // Rewound before hashing because the hash reads to the end, and rewound again afterwards
          // so the later CopyTo copies the whole buffer.
          Buffer.Position = 0;
          byte[] contentkey = Buffer.ToSHA256(); // consumes buffer when computing checksum
          Buffer.Position = 0;
          // Counts only the buffered bytes; the header records are written ahead of the buffer,
          // and the loader skips exactly this many bytes after reading them.
          _frameheader.FrameContentLength = Buffer.Length;
          _frameheader.LastRTS = _frametrailer.LastRTS;
          _frameheader.FrameContentChecksum = contentkey;
          _frameheader.NumberOfHeaderRecords = _headerecords.Count;
          rrh = _frameheader;
          } // if
        return rrh;
        } // PrepareWrite
      } // FrameState
    #endregion // State-Event Machine: Replication Frame Class Family

    #region Properties - State-Event Machine - Content Inline
    /// <summary>
    /// Supplies a content stream by key when IncludeContent inlines content during writing; its
    /// task is waited on synchronously.
    /// </summary>
    public Func<byte[], Task<Stream>> ContentSource { get; set; }
    /// <summary>
    /// Receives restored content during reading and must return the same key it was given, or the
    /// read fails with E5130-06.
    /// </summary>
    public Func<byte[], Stream, Task<byte[]>> ContentSink { get; set; }
    #endregion // Properties - State-Event Machine - Content Inline

    #region Properties - State-Event Machine - Binding Restore
    /// <summary>
    /// Queried when a content record has no inline content, IncludeContent is off and
    /// IncludeBindings is on; at most once per frame.
    /// </summary>
    public Func<ContentBindingRecord[]> ContentBindings { get; set; }

    /// <summary>
    /// Map for accumulating binding records by machine and URI.
    /// </summary>
    private readonly Dictionary<string, ContentBindingRecord> _bindings;
    #endregion // Properties - State-Event Machine - Binding Restore

    #region Data
    /// <summary>
    /// Map for accumulating fetched content records by their content key. This map
    /// is reset before and after loading backup files (only content inline is
    /// preserved as that is accumulated in a different map). It is also reset when
    /// writing each of the header records and the non-header records.
    /// </summary>
    private readonly Dictionary<byte[], ContentReplicationRecord> _contentrecords;

    /// <summary>
    /// Open tasks waiting for loading; completed on entering Idle, Failed or Final.
    /// </summary>
    private readonly WaitableEventQueue<OpenEvent> _openwaiters;
    /// <summary>
    /// Write tasks waiting for a frame write; completed by WriteCompleteEvent, Failed or Final.
    /// </summary>
    private readonly WaitableEventQueue<WriteEvent> _writewaiters;
    /// <summary>
    /// Set when the LoadedEvent is processed; Frames and LastRTS read it, so they need a completed
    /// Open.
    /// </summary>
    private ReplicationFrameCollection _frames;
    /// <summary>
    /// The last loaded frame's header, later replaced by each effective header written; IsAvailable
    /// depends on it.
    /// </summary>
    private ReplicationHeader _header;
    /// <summary>
    /// The frame under construction; it can span several WriteEvents until an effective trailer
    /// commits and clears it.
    /// </summary>
    private FrameState _fs;
    #endregion // Data

    #region Construction
    public CUBE4711BackupFile()
      {
      ID = ObjectNumberFactory.GetNextID();
      _openwaiters = new WaitableEventQueue<OpenEvent>();
      _writewaiters = new WaitableEventQueue<WriteEvent>();
      // ByteArrayComparer makes content keys match by their bytes; plain byte arrays would compare
      // by reference.
      _contentrecords = new Dictionary<byte[], ContentReplicationRecord>(new ByteArrayComparer());
      _bindings = new Dictionary<string, ContentBindingRecord>();
      // One handler per event type; events are then dispatched by the StatefulObject base.
      AddHandler<OpenEvent>(ProcessOpen);
      AddHandler<LoadedEvent>(ProcessLoaded);
      AddHandler<CloseEvent>(ProcessClose);
      AddHandler<WriteEvent>(ProcessWrite);
      AddHandler<WriteCompleteEvent>(ProcessWriteComplete);
      AddHandler<ReadEvent>(ProcessRead);
      AddHandler<ErrorEvent>(ProcessError);
      } // CUBE4711BackupFile
    #endregion // Construction

    #region Operations
    public override string ToString() => GetType().Name + "(" + ID + ")";
    #endregion // Operations

    #region Diagnostics
    protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(CUBE4711BackupFileVerboseTraceFlag));
    protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(CUBE4711BackupFileIOTraceFlag));
    /// <summary>
    /// Write and read tracing also turn on with the general IO flag; warnings and frame tracing
    /// follow the verbose flag.
    /// </summary>
    protected bool ShowWrite => ShowIO || ClassTrace.IsTraceEnabled(typeof(CUBE4711BackupFileWriteTraceFlag));
    protected bool ShowRead => ShowIO || ClassTrace.IsTraceEnabled(typeof(CUBE4711BackupFileReadTraceFlag));
    protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(CUBE4711BackupFileEventsTraceFlag));
    protected bool ShowWarnings => Verbose;
    protected bool ShowSummary => Verbose || ClassTrace.IsTraceEnabled(typeof(CUBE4711BackupFileSummaryTraceFlag));
    protected bool ShowFrames => Verbose;
    #endregion // Diagnostics

    #region Helpers
    /// <summary>
    /// Throws ApplicationException; inside the work methods a failed check is caught and becomes an
    /// ErrorEvent, which moves the object to Failed.
    /// </summary>
    protected static void Check(bool condition, string message)
      {
      if (!condition) { throw new ApplicationException(message); }
      } // Check
    #endregion // Helpers

    #region Helpers - Tracing
    /// <summary>
    /// File and frame headers are logged at information level, and every other record at debug
    /// level.
    /// </summary>
    private Common.LogSeverity GetRecordLogSeverity(ReplicationRecord record) =>
      record is ReplicationHeader || record is BackupFileHeader
        ? LogSeverity.information
        : LogSeverity.debug;
    #endregion // Helpers - Tracing

    #region Interface - StatefulObject
    /// <summary>
    /// Queues a CloseEvent instead of disposing directly; the base disposal runs in OnEnterFinal
    /// once Final is entered.
    /// </summary>
    protected override void Dispose(bool disposing) { QueueEvent(new CloseEvent()); }
    #endregion // Interface - StatefulObject

    #region Interface - IStorageBackupFile
    public int ID { get; }

    public string FileName { get; private set; }

    /// <summary>
    /// Both default bounds make GetFrames return every frame.
    /// </summary>
    public IEnumerable<IReplicationFrame> Frames => _frames.GetFrames(default, default);

    public ReplicationHeader Header => _header;

    public ReplicationTrailer Trailer { get; private set; }

    public bool IncludeBindings { get; set; }
    public bool IncludeContent { get; set; }
    /// <summary>
    /// Stays false after loading a missing or empty file, until an effective header is written.
    /// </summary>
    public bool IsAvailable => null != Header;
    public DateTime LastRTS => _frames.LastRTS;

    public Task Open(string filename) { return QueueEvent(new OpenEvent(filename)).Task; }
    /// <summary>Queues the replication records for writing into the backup file.</summary>
    /// <param name="records">The records to write.</param>
    /// <returns>The task associated with the operation.</returns>
    public Task Write(ReplicationReadResult records)
      {
      return QueueEvent(new WriteEvent(records)).Task;
      } // Write

    public Task Close() { return QueueEvent(new CloseEvent()).Task; }
    /// <summary>
    /// Default parameters are created when none are given; their RTS bounds decide which frames
    /// ReadWork reads.
    /// </summary>
    public Task<ReplicationWriteParameters> GetRecords(ReplicationReadParameters p = null)
      {
      p = p ?? new ReplicationReadParameters();
      return QueueEvent(new ReadEvent(p)).Task;
      } // GetRecords
    #endregion // Interface - IStorageBackupFile

    #region Operations - State-Event Machine
    /// <summary>
    /// The first switch, on the new state, runs the work for Loading, Idle and Writing and returns;
    /// the second consults the current State for Failed and Final.
    /// </summary>
    protected override void OnEnterState(StateBase snew)
      {
      base.OnEnterState(snew);
      switch (snew)
        {
        case Loading _: LoadWork(); return;
        // Completing with null signals success to every queued Open task.
        case Idle _: _openwaiters.Complete(null); return;
        case Writing w: WriteWork(w.Trigger); return;
        }
      switch (State)
        {
        case Failed f:
          _openwaiters.Complete(f.Error);
          _writewaiters.Complete(f.Error);
          break;
        case Final _:
          OnEnterFinal();
          break;
        }
      } // OnEnterState

    /// <summary>
    /// Completes every pending Open and Write task with ObjectDisposedException and clears the
    /// frames before the base disposal.
    /// </summary>
    private void OnEnterFinal()
      {
      Exception e = new ObjectDisposedException(nameof(CUBE4711BackupFile));
      _openwaiters.Complete(e);
      _writewaiters.Complete(e);
      _frames?.Clear();
      base.Dispose(true);
      } // OnEnterFinal

    /// <summary>
    /// From Initial, records the file name, enters Loading and queues the task. In Idle, an open of
    /// the same name (case-insensitive) succeeds at once, while a different name, or any other
    /// state, fails with InvalidOperationException.
    /// </summary>
    private void ProcessOpen(OpenEvent e)
      {
      bool queued = false;
      Exception failure = null;
      try
        {
        switch (State)
          {
          case Initial _:
            FileName = e.FileName;
            SetState(new Loading());
            queued = _openwaiters.Enqueue(e);
            break;
          case Idle _:
            if (!FileName.Equals(e.FileName, StringComparison.InvariantCultureIgnoreCase))
              {
              throw new InvalidOperationException(
                "E4715-10: cannot open in state [" + State + "], filename mismatch (" + FileName.Quote() + ", " +
                e.FileName.Quote() + ").");
              }
            break;
          default: throw new InvalidOperationException("E4711-06: cannot open in state [" + State + "].");
          }
        }
      catch (Exception x) { failure = x; }
      // When the task was not handed to the waiter queue, it is completed here, either with the
      // failure or successfully.
      if (!queued) { e.Complete(failure); }
      } // ProcessOpen

    /// <summary>
    /// Adopts the loaded frames, takes the header from the last frame (null when there are none),
    /// registers bindings from the header records, then enters Idle, which releases the Open tasks.
    /// </summary>
    private void ProcessLoaded(LoadedEvent e)
      {
      switch (State)
        {
        case Loading _:
          _frames = e.Frames;
          _header = _frames.LastFrame?.Header;
          Trace(
            Verbose,
            "M5134-22: CUBE backup from " + LastRTS.ToString("O") + " loaded including " + _frames.Count +
            " frame(s).");
          LoadHeaderRecords();
          SetState(new Idle());
          break;
        default: ReportUnhandledEvent(e); break;
        }
      } // ProcessLoaded

    private void ProcessClose(CloseEvent e)
      {
      // A repeated close does not enter Final again.
      if (!(State is Final))
        { SetState(new Final()); }
      } // ProcessClose

    /// <summary>
    /// Only Idle accepts a write, so a WriteEvent that arrives while another is in Writing fails
    /// with E4711-07 instead of waiting.
    /// </summary>
    private void ProcessWrite(WriteEvent e)
      {
      bool queued = false;
      Exception failure = null;
      try
        {
        switch (State)
          {
          case Idle _:
            SetState(new Writing(e));
            queued = _writewaiters.Enqueue(e);
            break;
          default: throw new InvalidOperationException("E4711-07: cannot write in state [" + State + "].");
          }
        }
      catch (Exception x) { failure = x; }
      if (!queued) { e.Complete(failure); }
      } // ProcessWrite

    /// <summary>
    /// Completes all queued write tasks, stores the trigger's trailer even when it is not
    /// effective, and returns to Idle.
    /// </summary>
    private void ProcessWriteComplete(WriteCompleteEvent e)
      {
      switch (State)
        {
        case Writing _:
          _writewaiters.Complete();
          Trailer = e.Trigger.ReadResult.Trailer;
          SetState(new Idle());
          break;
        default: ReportUnhandledEvent(e); break;
        }
      } // ProcessWriteComplete

    /// <summary>
    /// Runs synchronously in Idle; any exception becomes the task's failure.
    /// </summary>
    private void ProcessRead(ReadEvent e)
      {
      Exception failure = null;
      try
        {
        switch (State)
          {
          case Idle _:
            e.Result = ReadWork(e.Parameters);
            break;
          default:
            throw new InvalidOperationException("E4712-21: cannot read in state [" + State + "].");
          }
        }
      catch (Exception x) { failure = x; }
      e.Complete(failure);
      } // ProcessRead

    /// <summary>
    /// The first error moves the object to Failed; later errors only report an unhandled event.
    /// </summary>
    private void ProcessError(ErrorEvent e)
      {
      switch (State)
        {
        case Failed _: ReportUnhandledEvent(e); break;
        default: SetState(new Failed(e.Error)); break;
        }
      } // ProcessError
    #endregion // Operations - State-Event Machine

    #region Operations - State-Event Machine - Work
    /// <summary>
    /// A missing file yields an empty collection, so the first write starts a new backup; any
    /// exception becomes an ErrorEvent.
    /// </summary>
    private void LoadWork()
      {
      using PerformanceEvent pe = new PerformanceEvent(
          new[]
            {
            "CUBE.Repository.Backup.Load"
            }); // PerformanceEvent
      try
        {
        Trace(Verbose, "R4711-08: CUBE backup loading file " + FileName.Quote() + " ...");
        ReplicationFrameCollection frames;
        if (File.Exists(FileName))
          {
          frames = LoadReplicationFrames();
          pe.NumberOfEvents = frames.Count;
          }
        else
          { frames = new ReplicationFrameCollection(); }
        QueueEvent(new LoadedEvent(frames));
        }
      catch (Exception x)
        {
        QueueEvent(new ErrorEvent(x));
        } // catch
      } // LoadWork

    /// <summary>
    /// Layout read: tag, file header, then frames, each with a ReplicationHeader,
    /// NumberOfHeaderRecords−1 further records and FrameContentLength bytes of content. Content is
    /// skipped by seeking, not parsed. Example: a header with a count of 3 is read, two records
    /// follow, the stream is at 180, the content length is 500, so the next frame starts at 680.
    /// </summary>
    private ReplicationFrameCollection LoadReplicationFrames()
      {
      ReplicationFrame previous = null;
      ReplicationFrameFromFile frame = null;
      ReplicationFrameCollection frames = new ReplicationFrameCollection();
      List<object> headerecords = null;
      using (Stream stream = File.OpenRead(FileName))
      using (BinaryReader reader = new BinaryReader(stream))
        {
        frames.SetHeader(LoadFileHeader(reader));
        while (stream.Position < stream.Length)
          {
          long position = stream.Position;
          // Anything other than a ReplicationHeader at a frame boundary throws
          // BackupFormatException.
          if (Serializer.DeserializeFromReader(reader) is ReplicationHeader header)
            {
            Check(null != header.FrameContentChecksum, "E5134-19: missing checksum.");
            Check(0 < header.NumberOfHeaderRecords, "E5134-19: header record count.");
            int count = header.NumberOfHeaderRecords - 1; // excluding the header itself
            foreach (int _ in Enumerable.Range(0, count))
              {
              headerecords = headerecords ?? new List<object>();
              headerecords.Add(Serializer.DeserializeFromReader(reader));
              } // foreach
            // The limit is taken after the header records because FrameContentLength covers only
            // the buffered content.
            long limit = stream.Position + header.FrameContentLength;
            frame = new ReplicationFrameFromFile(header, position, limit, headerecords);
            // Continuity is checked twice: once on raw timestamps against the previous frame, and
            // once in AddFrame against the normalized key and the running LastRTS.
            LoadCheckPrevious(ref previous, frame);
            frames.AddFrame(frame);
            stream.Position = limit; // skip content
            } // if
          else
            { throw new BackupFormatException("E5134-15: CUBE backup header expected."); }
          } // while
        } // using
      return frames;
      } // LoadReplicationFrames

    /// <summary>
    /// Deserializes every object between the two offsets, which may span several frames. Headers
    /// and trailers are skipped, content streams go to the sink, and other replication records are
    /// returned in file order.
    /// </summary>
    private IEnumerable<ReplicationRecord> LoadReplicationRecords(long start, long limit)
      {
      List<ReplicationRecord> records = new List<ReplicationRecord>();
      using (Stream stream = File.OpenRead(FileName))
      using (BinaryReader reader = new BinaryReader(stream))
        {
        stream.Position = start;
        while (stream.Position < limit)
          {
          object o = Serializer.DeserializeFromReader(reader);
          if (o is ReplicationRecord record)
            {
            Trace(
              ShowRead || o is ReplicationFrameRecord,
              "M4711-10: ====> " + record.ToDebugString(),
              ObjectDebugFormatter.ToDebugString(o));
            // Headers and trailers only mark frame boundaries and are not returned as records.
            if (o is ReplicationHeader || o is ReplicationTrailer) { continue; }
            // Raw content bytes follow this record; LoadContentStream consumes them and moves past
            // them so the next deserialization starts at a record.
            if (o is ContentStreamRecord csrecord)
              {
              LoadContentStream(csrecord, reader);
              continue;
              }
            // Content records are also captured in the content map before being returned.
            if (o is ContentReplicationRecord crecord)
              {
              CaptureContentRecord(crecord);
              records.Add(record);
              }
            else
              { records.Add(record); }
            }
          else
            { Warning(true, "E4711-09: record [" + o + "] not supported, ignored."); }
          } // while
        } // using
      Trace(Verbose, "M5131-04: backup replication-frame including " + records.Count + " records loaded:", ObjectDebugFormatter.ToDebugString(records));
      return records;
      } // LoadReplicationRecords

    /// <summary>
    /// Takes previous by ref so the caller's variable moves on to each new frame.
    /// </summary>
    private void LoadCheckPrevious(ref ReplicationFrame previous, ReplicationFrame frame)
      {
      if (null != previous)
        { Check(previous.Header.LastRTS == frame.Header.AfterRTS, "E5134-20: RTS gap."); }
      previous = frame;
      } // LoadCheckPrevious

    /// <summary>
    /// Frames with null HeaderRecords contribute nothing; BindingRegister skips repeated machine
    /// and URI pairs.
    /// </summary>
    private void LoadHeaderRecords()
      {
      foreach (ContentBindingRecord crecord in _frames.Frames
        .SelectMany(f => f.HeaderRecords ?? Enumerable.Empty<object>())
        .OfType<ContentBindingRecord>())
        {
        BindingRegister(crecord);
        } // foreach
      } // LoadHeaderRecords

    /// <summary>
    /// Caps content at 16 MiB, that is 16,777,216 bytes, and bounds the sink to ContentLength
    /// bytes. Afterwards it seeks to start plus length, whatever the sink consumed. Example: a
    /// start of 2,000 and a length of 300 resume reading at 2,300.
    /// </summary>
    private void LoadContentStream(ContentStreamRecord csrecord, BinaryReader r)
      {
      Check(ContentSink != null, "E5130-05: CUBE content sink required to restore content.");
      Check(csrecord.ContentLength <= 1024*1024*16, "E5133-02: content-length 16M exceeded.");
      long n = r.BaseStream.Position;
      using (PartialReadStream partial = new PartialReadStream(r.BaseStream, csrecord.ContentLength))
        {
        Check(ContentSink(csrecord.ContentKey, partial).Result.SequenceEqual(csrecord.ContentKey),
              "E5130-06: content-key mismatch.");
        } // using
      r.BaseStream.Position = n + csrecord.ContentLength;
      } // LoadContentStream

    /// <summary>
    /// A frame can span several writes: an effective header opens the FrameState, each write
    /// appends records to its buffer, and an effective trailer commits it; without one the frame
    /// stays open for the next write.
    /// </summary>
    private void WriteWork(WriteEvent trigger)
      { // All records of the transaction are merged into a single frame:
      //
      //   1> Record an RTS-after timestamp
      //   2> Record all records received with timestamps
      //   3> Append to file
      //
      int count = 0;
      ReplicationReadResult rr = trigger.ReadResult;
      bool trailing = false;
      try
        {
        WriteCheck(rr);
        FrameState fs = WriteFrameAcquire(rr.Header);
        using (BinaryWriter writer = new BinaryWriter(fs.Buffer, System.Text.Encoding.UTF8, true))
          {
          foreach (ReplicationRecord rsdto in trigger.ReadResult.Records)
            {
            // PopulateRecord returns null for content records that are already captured, and those
            // are not written.
            ReplicationRecord record = PopulateRecord(rsdto);
            if (record != null) { count += WriteRecord(writer, record); }
            }
          // A trailer is serialized only into a non-empty buffer, so empty frames never reach the
          // file.
          if (trailing = rr.Trailer.IsEffective)
            {
            if (fs.SetTrailer(rr.Trailer)) { count += WriteRecord(writer, rr.Trailer); }
            }
          } // using
        Trace(
          ShowSummary,
          "M4715-11: CUBE backup wrote " + count + " record(s) into frame buffer (" + fs.Buffer.Length + ").",
          ObjectDebugFormatter.ToDebugString(rr.Header),
          ObjectDebugFormatter.ToDebugString(rr.Trailer));
        if (trailing)
          {
          // The commit runs only for an effective trailer, and only then is Trailer updated here.
          WriteFrameCommit();
          Trailer = rr.Trailer;
          } // if
        QueueEvent(new WriteCompleteEvent(trigger));
        }
      catch (Exception x)
        {
        Warning(true, "W5130-04: backup file writing error: " + x.Message, x);
        QueueEvent(new ErrorEvent(x));
        } // catch
      } // WriteWork

    /// <summary>
    /// An effective header requires that no frame is open and starts one; a non-effective header
    /// requires an open frame and continues it.
    /// </summary>
    private FrameState WriteFrameAcquire(ReplicationHeader header)
      {
      if (header.IsEffective)
        {
        Check(null == _fs, "R5134-06: bad sequence.");
        _fs = new FrameState(header);
        _header = header;
        }
      else
        {
        // not an effective header means no ability to synchronize
        // with peers without a gap since which the data was cut off,
        // and this can happen only for the last unfinished transaction
        Check(null != _fs, "R5134-07: bad sequence.");
        }
      return _fs;
      } // WriteFrameAcquire

    /// <summary>
    /// Appends one frame. A new or empty file first gets the tag and file header, then the header
    /// records and the buffer follow. A non-empty frame joins the collection, while the FrameState
    /// is released in every case, so the next write needs an effective header.
    /// </summary>
    private void WriteFrameCommit()
      {
      Check(null != _fs, "E5134-09: frame-buffer unavailable.");
      FrameState fs = _fs;
      ReplicationFrameFromCatalog frame;
      ReplicationHeader header = fs.PrepareWrite();
      if (null != header)
        {
        Check(default != header.LastRTS, "E5134-22: RTS missing.");
        // Repeats the collection's sequence rule before the file is opened, so a frame out of
        // sequence is never appended.
        Check(_frames.LastRTS == DateTimeConverter.NormalizeTimestamp(header.AfterRTS), "E5134-23: RTS sequence.");
        frame = new ReplicationFrameFromCatalog(header);
        using (Stream stream = File.Open(FileName, FileMode.Append))
        using (BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
          {
          long s = stream.Length;
          if (0 == s) { WriteFileHeader(writer, frame.Header); }
          // Recorded after any file header, so the frame's span starts at its header record.
          frame.PositionStart = stream.Length;
          foreach (ReplicationRecord record in fs.HeaderRecords) { WriteRecord(writer, record); }
          fs.Buffer.CopyTo(stream);
          frame.PositionLimit = stream.Length;
          Trace(ShowFrames, "M5134-14: CUBE backup frame written [" + s + ".." + stream.Length + "].");
          } // using
        _frames.AddFrame(frame);
        } // if
      _fs.Dispose();
      _fs = null;
      } // WriteFrameCommit

    /// <summary>
    /// Requires both a header and a trailer. Once a header is known, storage keys must match, and
    /// an effective header may not start before the applied timestamp (the trailer's LastRTS, or
    /// else the chain's). Example: with T5 applied, AfterRTS T4 fails with E4712-19 and T5 passes.
    /// </summary>
    private void WriteCheck(ReplicationReadResult rr)
      {
      Check(null != rr.Header && null != rr.Trailer, "E4712-17: replication frame required.");
      if (null != Header)
        {
        Check(
          0 == ByteArrayComparer.CompareS(Header.StorageKey, rr.Header.StorageKey),
          "E4712-18: storage key mismatch.");
        if (rr.Header.IsEffective)
          {
          DateTime applied = null != Trailer ? Trailer.LastRTS : LastRTS;
          Check(
            applied <= rr.Header.AfterRTS,
            "E4712-19: replication timestamp mismatch: applied: " + applied.ToString("O") +
            " received: " + rr.Header.AfterRTS.ToString("O"));
          }
        Trace(Verbose, "M4712-20: continue backup ...");
        }
      else { Trace(Verbose, "M4712-20: initiating backup ..."); }
      } // WriteCheck

    /// <summary>
    /// Returns the count of records written: 2 when a content stream is inlined ahead of a content
    /// record, otherwise 1. Content records without inline content either get their stream inlined
    /// or start a binding query; every content record is then captured.
    /// </summary>
    private int WriteRecord(BinaryWriter writer, ReplicationRecord record)
      {
      int n = 0;
      if (record is ContentReplicationRecord crepl && null == crepl.Content)
        {
        if (IncludeContent)
          {
          WriteContentStream(writer, crepl);
          ++n;
          }
        else if (IncludeBindings)
          { WriteInquireBindings(); }
        }
      Trace(ShowWrite, GetRecordLogSeverity(record), "M4711-05: <==== " + record.ToDebugString() + " ...", ObjectDebugFormatter.ToDebugString(record));
      Serializer.SerializeToWriter(writer, record);
      ++n;
      if (record is ContentReplicationRecord content)
        { CaptureContentRecord(content); }
      return n;
      } // WriteRecord

    /// <summary>
    /// Runs once per frame; only bindings not yet registered become header records. ToList
    /// evaluates the lazy Where once, because BindingRegister changes _bindings and a second
    /// enumeration would yield nothing.
    /// </summary>
    private void WriteInquireBindings() // Query local bindings to the repository
      {
      Check(null != _fs, "M5134-28: frame state required.");
      if (!_fs.WasLocalBindingInquired)
        {
        _fs.WasLocalBindingInquired = true;
        if (ContentBindings != null)
          {
          Warning(true, "U4632-03: ##### implementation incomplete #####");
          IEnumerable<ContentBindingRecord> bindings = ContentBindings();
          bindings = bindings.Where(BindingRegister).ToList();
          _fs.AddHeaderRecords(bindings);
          } // if
        } // if
      } // WriteInquireBindings

    /// <summary>
    /// Writes a ContentStreamRecord followed by the raw bytes straight into the frame buffer; the
    /// loader relies on ContentLength matching the bytes copied, so the source stream must report
    /// its Length.
    /// </summary>
    private void WriteContentStream(BinaryWriter writer, ContentReplicationRecord crepl)
      { // Insert the content bits and pieces as if they were a separate type
      // of message and/or record and/or entity.
      Check(null != ContentSource, "E5130-03: content-source required.");
      using (Stream content = ContentSource(crepl.ContentKey).Result)
        {
        Trace(true, "R5130-02: CUBE backup include content " + DigestFormatter.To20String(crepl.ContentKey) + " ...");
        ContentStreamRecord csr = new ContentStreamRecord();
        csr.ContentKey = crepl.ContentKey;
        csr.ContentLength = content.Length;
        Trace(
          ShowWrite,
          LogSeverity.highlight,
          "R5130-02: <==== " + csr.ToDebugString() + " (" + csr.ContentLength + ") ...",
          ObjectDebugFormatter.ToDebugString(csr));
        Serializer.SerializeToWriter(writer, csr);
        content.CopyTo(writer.BaseStream);
        } // using
      } // WriteContentStream

    /// <summary>
    /// Reads the frames in range as one contiguous span, from the first frame's start to the last
    /// frame's limit. When no frame falls in the range, First throws and ProcessRead fails the
    /// task.
    /// </summary>
    private ReplicationWriteParameters ReadWork(ReplicationReadParameters parameters)
      {
      ReplicationWriteParameters result = new ReplicationWriteParameters();
      IEnumerable<ReplicationFrame> frames = _frames.GetFrames(parameters.RTSAfter, parameters.RTSBefore);
      result.Records = LoadReplicationRecords(frames.First().PositionStart, frames.Last().PositionLimit).ToList();
      return result;
      } // ReadWork

    /// <summary>
    /// Each new file gets a fresh random creator identifier, and its storage identifier is taken
    /// from the first frame's storage key.
    /// </summary>
    private void WriteFileHeader(BinaryWriter writer, ReplicationHeader frameheader)
      {
      BackupFileHeader header = new BackupFileHeader {
        Format = 0x1419,
        CreatorID = Guid.NewGuid().ToByteArray().ToHex(),
        CreationTime = DateTime.UtcNow,
        StorageIdentifier = frameheader.StorageKey,
        MachineName = Environment.MachineName
        }; // BackupFileHeader
      writer.Write(FileTag.ToUTF8());
      WriteRecord(writer, header);
      } // WriteFileHeader

    /// <summary>
    /// An empty stream returns a null header; otherwise the four-byte tag must match, and the next
    /// object must be a BackupFileHeader, or BackupFormatException is thrown.
    /// </summary>
    private BackupFileHeader LoadFileHeader(BinaryReader reader)
      {
      Stream stream = reader.BaseStream;
      BackupFileHeader header = null;
      if (stream.Position < stream.Length)
        {
        header = new BackupFileHeader();
        if (System.Text.Encoding.UTF8.GetString(reader.ReadBytes(sizeof(uint))) != FileTag)
          { throw new BackupFormatException("E5145-04: CUBE backup file-header tag mismatch."); }
        if (Serializer.DeserializeFromReader(reader) is not BackupFileHeader h)
          { throw new BackupFormatException("E5145-02: CUBE backup file-header expected."); }
        header = h;
        }
      return header;
      } // LoadFileHeader

    /// <summary>
    /// Keys bindings by machine name and URI, with null replaced by ".", joined with "|" and
    /// lowercased, so matching ignores case; for example, a machine "HOST" with a null URI gives
    /// "host|.". Returns true only on first registration.
    /// </summary>
    private bool BindingRegister(ContentBindingRecord record)
      {
      bool touched = false;
      string key = new[] { record.MachineName ?? ".", record.URI ?? "." }
        .ToSeparatorList("|")
        .ToLower();
      if (!_bindings.ContainsKey(key))
        {
        _bindings.Add(key, record);
        Trace(true, "M5134-29: CUBE backup binding " + record.URI.Quote() + " registered (" + key + ").");
        touched = true;
        } // if
      return touched;
      } // BindingRegister

    private ContentReplicationRecord TryLookupContent(byte[] contentkey)
      {
      ContentReplicationRecord content;
      // Locked to match CaptureContentRecord; an unknown key yields null.
      lock (_contentrecords) { _contentrecords.TryGetValue(contentkey, out content); }
      return content;
      } // TryLookupContent

    /// <summary>
    /// Non-content records pass through unchanged. A content record without content is kept when
    /// IncludeContent is set, and a ContentSource is then required unless a captured record already
    /// holds the content. Any other content record is kept only if its key was not captured yet,
    /// and is otherwise dropped as null.
    /// </summary>
    private ReplicationRecord PopulateRecord(ReplicationRecord record)
      {
      ReplicationRecord populated;
      ContentReplicationRecord crepl = record as ContentReplicationRecord;
      if (crepl != null)
        {
        ContentReplicationRecord content = TryLookupContent(crepl.ContentKey);
        if (crepl.Content == null && IncludeContent)
          {
          if (content == null || content.Content == null)
            {
            if (ContentSource == null)
              { throw new NotSupportedException("E4739-04: content source required."); }
            }
          populated = crepl;
          }
        else
          { populated = content == null ? crepl : null; }
        }
      else
        { populated = record; }
      return populated;
      } // PopulateRecord

    /// <summary>
    /// The first record for a key is stored. A later one replaces it only when the stored record
    /// lacks content and the new one has it, so the map favours records that carry content.
    /// </summary>
    private void CaptureContentRecord(ContentReplicationRecord cr)
      {
      lock (_contentrecords)
        {
        if (!_contentrecords.TryGetValue(cr.ContentKey, out ContentReplicationRecord older) || older.Content == null && cr.Content != null)
          { _contentrecords[cr.ContentKey] = cr; }
        } // lock
      } // CaptureContentRecord
    #endregion // Operations - State-Event Machine - Work
    } // CUBE4711BackupFile
  } // DRATAVEL.Replication
