/*
 * Empty, non-abstract base of the CubeMif flag classes, with no members.
 */
namespace BRIVOTEC.Diagnostics
{

	public class CubeMifTraceFlag
	{
	}
}
