/*
 * Collects the output of a repository write: an optional digest and the segments, kept in the
 * order they were added.
 */
using System.Collections.Generic;
using DORLERIA.Streams.Data;
using Common;

namespace DORLERIA.Streams.IO
{
	public class RepositoryWriteResult
	{
		public byte[]? Digest { get; set; }

		public List<SegmentData> Segments { get; }

		public RepositoryWriteResult()
		{
			Segments = new();
		}

		public void AddSegment(SegmentData argument)
		{
			Segments.Add(argument);
		}
	}
}
