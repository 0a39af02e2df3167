/*
 * Describes a connected source process: its key, process ID and names, memory size and start time,
 * with column formatting hints.
 */
using System;
using Common;
using MIF.Data.Attributes;


namespace MIF.Data
{
	public class MIConnector
	{
		[MICellTemplate("segment-name")]
		public string SourceKey;

		public int    ProcessID;
		public string ProgramName;
		public string ProcessName;

		[ColumnDescriptor(template:"byte-count",width:"100px",align:"right")]
		public long MemorySize;

		[ColumnDescriptor(template:"date-time",width:"120px")]
		public DateTime StartTime;
	}
}
