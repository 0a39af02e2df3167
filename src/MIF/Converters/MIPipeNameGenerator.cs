/*
 * Joins "mif", the management domain ID and the process ID with dashes, and a null domain ID is
 * skipped: for process 42 that gives "mif-42".
 */
using System.Linq;
using Common;


namespace MIF.Converters
{
	public class MIPipeNameGenerator
	{
		public static string GetPipeName(int processid)
		{
			return new[] { "mif", MIManager.Instance.ManagementDomainID, processid.ToString() }.OfType<string>()
																							   .ToSeparatorList("-");
		}
	}
}
