/*
 * A path segment that can also carry an arbitrary header object.
 */
namespace MIF.Data
{
	public class MIRootSegment : MISegment
	{
		public object? Header
		{
			get;
			set;
		}
	}
}
