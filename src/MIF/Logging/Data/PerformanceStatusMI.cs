/*
 * A row for one performance event key: throughput, duration and count, each right-aligned with a
 * set width.
 */
using Common;

namespace MIF.Logging.Data
{
	public class PerformanceStatusMI
	{
		public string EventKey;

		[ColumnDescriptor(template:"performance-rate",align:"right",width:"3cm")]
		public double Throughput;

		[ColumnDescriptor(template:"duration",align:"right",width:"3cm")]
		public double Duration;

		[ColumnDescriptor(align:"right",width:"2cm")]
		public long Count;
	}

}
