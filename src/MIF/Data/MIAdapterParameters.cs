/*
 * Carries a single program filter string as adapter parameters.
 */
namespace MIF.Data
{
	public class MIAdapterParameters
	{
		public string ProgramFilter;
	}
}
