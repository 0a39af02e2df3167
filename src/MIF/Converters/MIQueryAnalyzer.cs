/*
 * Wraps an MIQuery to read its path segments, names and paging values. A null path counts as
 * empty, and a zero Fetch means unlimited (int.MaxValue). CreateNestedQuery drops the first
 * segment, giving the query for the next level down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using MIF.Data;


namespace MIF.Converters
{
	public class MIQueryAnalyzer
	{
		public IEnumerable<string>    Names            => Segments.Select(s => s.Name);
		public int                    NumberOfSegments => Segments.Count();
		public string                 Path             => Names.ToPath();

		public MIQuery Query { get; }

		public IEnumerable<MISegment> Segments         => Query.Path ?? new List<MISegment>();

		public int Fetch  => Query.Fetch  != 0 ? Query.Fetch  : int.MaxValue;
		public int Offset => Query.Offset != 0 ? Query.Offset : 0;

		public MIQueryAnalyzer(MIQuery query)
		{
			Query = query ?? throw new ArgumentNullException();
		}

		public MIQuery CreateNestedQuery()
		{
			return new MIQuery(Segments.Skip(1));
		}
	}
}
