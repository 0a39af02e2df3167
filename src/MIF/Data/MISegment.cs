/*
 * One named step of a query path; MIQueryAnalyzer reads these names.
 */
namespace MIF.Data
{
	public class MISegment
	{
		public string Name;

		public MISegment()
		{
		}

		public MISegment(string name)
		{
			Name = name;
		}
	}
}
