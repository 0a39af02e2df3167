/*
 * Holds an implementation name, a processor count and a total memory figure.
 */
namespace MIF.Logging.Data
{
	public class PerformanceMonitorMI
	{
		public string Implementation;
		public int    NumberOfProcessors;
		public long   TotalMemory;
	}
}
