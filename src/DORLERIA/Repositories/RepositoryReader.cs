/*
 * Fills a caller buffer with the bytes that a StreamSegmentMap describes for a position and count.
 * ReadAsync asks the map for read instructions, turns each into a read task chosen by segment
 * format and kind, merges them with Combine into one task and starts it. Locator content segments
 * recurse into their own segment maps, and gaps with no content become zero-fill tasks. When no
 * IoContext is current, a temporary RepositoryReadContext exists while the tasks are built. Read
 * is the blocking wrapper.
 */
#undef DEBUG // do not follow through - comment this!

using System; 
using System.Threading.Tasks; 
using System.Diagnostics;

using Common;
using Common.Segmentation;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.IO;
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Read;
using DORLERIA.Streams.IO.Contexts;

namespace DORLERIA.Repositories
{
  public class RepositoryReader : RepositoryIoBase, IRepositoryReader
  {
    public RepositoryReader()
      : base()
    { }

    #region attributes

    protected bool ShowCalls => ClassTrace.IsTraceEnabled(typeof(RepositoryReader));

    protected override bool Verbose => true;

    #endregion

    #region public

    [Conditional("DEBUG")] // DEBUG-mode only
    private void TraceCall(StreamSegmentMap map, RepositoryReadTask result, byte[] buffer, Int64 position, Int64 count)
    {
      if(!ShowCalls) return;
    }

    /// <summary>
    /// Blocks on Result and returns the byte count; a failed read surfaces as an
    /// AggregateException.
    /// </summary>
    public Int32 Read(StreamSegmentMap map, Int64 position, byte[] buffer, Int32 offset, Int32 count)
    {
      Task<RepositoryReadResult> result = ReadAsync(map, position, buffer, offset, count);
      return result.Result.Bytes;
    }

    public Task<RepositoryReadResult> ReadAsync(StreamSegmentMap map, Int64 position, byte[] buffer, Int32 offset, Int32 count)
    {
      RepositoryReadTask read;

      // if [local independent] (MODE-1) we create the [PseudoIoContext] for the duration of method scope.
      // this allows block inception is the later [Start()] call.
      // note: in NON [PseudoIoContext] the [RepositoryReadCompositeTask] parent will create block inception (MODE-2)
      using(RepositoryReadContext pseudoio = (IoContext.Current == null) ? new RepositoryReadContext(label: "RepositoryReader") : null)
      {
        // Tasks are created while the temporary context exists; it is disposed before Start runs.
        read = CreateReadTask(map, position, buffer, offset, count);
      }

      Check(read != null); // end result may not be 'null' !

      Task<RepositoryReadResult> atask = read.Start(); // this will trigger

      return atask;
    }

    #endregion

    #region implementation

    private RepositoryReadTask CreateReadTask(StreamSegmentMap map,
      Int64 position, byte[] buffer, Int64 offset, Int64 count)
    {
      RepositoryReadTask composite = null;
      RepositoryReadTask task = null;

      // offset advances by each instruction's length so pieces land back to back: with offset 0
      // and lengths 100 then 50, the second piece starts at 100.
      foreach(var ri in map.Read(position, count))
      {
        task = CreateReadTask(ri, buffer, offset);
        composite = Combine(composite, task);

        offset += ri.Length;
      }

      // An empty map still yields an empty composite task, so the result is never null.
      if(composite == null) { composite = Combine(null, null); }

      Check(composite != null); // must have [at least] 1 reader [thus far]

      return composite;
    }

    private RepositoryReadTask CreateReadTask(ReadInstruction<StreamSegment> ri, byte[] buffer, Int64 offset)
    {
      RepositoryReadTask rrd;

      StreamSegment segment = ri.Content;

      if(segment != null)
      {
        // The format is taken before unwrapping a ReformatSegment, so the wrapper decides the task
        // kind while its base segment supplies the data.
        SegmentFormat format = segment.Format;

        if(segment is ReformatSegment rs) // unpack 1 level
        { segment = rs.BaseSegment; }

        switch(format)
        {
          case SegmentFormat.Content:
            rrd = CreateContentReadTask(ri, segment, buffer, offset);
            break;

          case SegmentFormat.LocatorData:
            rrd = new RepositoryReadLocatorTask(this,
              segment, ri.ContentOffset, buffer, offset, ri.Length);
            break;

          default:
            throw new System.NotSupportedException("E4291-25: segment format " + format + " was not supported.");
        }
      }
      else
      {
        // A null content segment is a gap, and the zero task covers its length in the buffer.
        rrd = new RepositoryReadZeroTask(buffer, offset, ri.Length);
      }

      return rrd;
    }

    private RepositoryReadTask CreateContentReadTask(ReadInstruction<StreamSegment> ri,
      StreamSegment segment, byte[] buffer, Int64 offset)
    {
      RepositoryReadTask task;

      switch(segment)
      {
        case RepositorySegment rsg:
          task = new RepositoryReadStreamTask(rsg, ri.ContentOffset, buffer, (Int32)offset, (Int32)ri.Length);
          break;

        case LocatorSegment lsg:
          Check(lsg.Format == SegmentFormat.Content);
          // The locator's own segment map is read starting at the segment's offset plus the
          // instruction's offset, producing a nested composite.
          task = CreateReadTask(lsg.Locator.Segments, segment.ContentOffset + ri.ContentOffset, buffer, offset, ri.Length);
          break;

        case StaticSegment ssg:
          task = new RepositoryReadStaticTask(ssg, ri.ContentOffset, buffer, offset, ri.Length);
          break;

        case BufferSegment bsg:
          task = new RepositoryReadBufferTask(bsg, ri.ContentOffset, buffer, offset, ri.Length);
          break;

        default:
          throw new System.NotSupportedException("E4291-23: segment [" + ri.Content?.ToString() + "] was not supported.");
      }

      // Tasks that have no CIO yet are registered with the current IoContext.
      if(task.CIO == null)
      { IoContext.AddTask(task); } // add to [non-PseudoIoContext] context IO collector

      return task;
    }

    #endregion

    #region component API

    /// <summary>
    /// Both null gives a new empty composite and one null returns the other. A composite on the
    /// left gets b appended, and otherwise a new composite holds both. Adding t1, t2 and t3 in turn
    /// yields t1, then composite(t1, t2), then t3 appended to it.
    /// </summary>
    static private RepositoryReadTask Combine(RepositoryReadTask a, RepositoryReadTask b)
    {
      RepositoryReadTask r;

      if(a == null && b == null) { r = new RepositoryReadCompositeTask(); }
      else if(a == null) { r = b; }
      else if(b == null) { r = a; }
      else if(a is RepositoryReadCompositeTask rcra) { r = rcra.WithTask(b); }
      else { r = new RepositoryReadCompositeTask().WithTask(a).WithTask(b); }

      return r;
    }

    #endregion
  }
}
