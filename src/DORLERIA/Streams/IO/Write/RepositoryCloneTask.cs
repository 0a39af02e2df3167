/*
 * A write task that moves no data. On start, it records the given repository segment, with its
 * section and content offset, as the result's single segment. It then completes at once with no
 * error.
 */
using System.Linq;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;
using Common;

namespace DORLERIA.Streams.IO.Write
{
	internal class RepositoryCloneTask : RepositoryWriteSectionTask
	{
		public RepositorySegment Segment { get; }

		public RepositoryCloneTask(StreamSection section,long contentoffset,RepositorySegment rseg) : base(section,contentoffset)
		{
			Segment = rseg;
		}

		public override string ToDebugString(int depth = 0)
		{
			return base.ToDebugString(depth) + "\n" + ObjectDebugFormatter.ToDebugString(new { Section, Segment = Result.Segments.FirstOrDefault() });
		}

		protected override void OnStart()
		{
			Result.AddSegment(new SegmentData(Section,ContentOffset,Segment));
			SetComplete(null);
		}
	}
}
