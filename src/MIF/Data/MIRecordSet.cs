/*
 * Holds one result table: its path, descriptor, flags, items and paging counts. IsTyped is true
 * only when the descriptor names a CLR record type, so a null descriptor counts as untyped.
 */
using System;
using System.Collections.Generic;
using MIF.Data.RecordSets;
using MIF.Serialization;


namespace MIF.Data
{
	public class MIRecordSet
	{
		public string Path;

		public MIRecordDescriptor Descriptor;

		public MIRecordSetFlags Flags;

		public List<object?> Items;

		public int TotalCount;
		public int Offset;

		public bool IsCollection   => 0 != (Flags & MIRecordSetFlags.Collection);
		public bool IsSingleRecord => 0 != (Flags & MIRecordSetFlags.SingleRecord);

		public bool IsTyped  => null != Descriptor?.RecordType;
	}
}
