/*
 * Empty class with no base class and no members.
 */
namespace BRIVOTEC.Diagnostics
{

	public class P4759IOTraceFlag
	{
	}

}
