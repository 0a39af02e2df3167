/*
 * Empty class deriving from CubeMifTraceFlag; it declares no members.
 */
namespace BRIVOTEC.Diagnostics
{

	public class CubeMifClientEventsTraceFlags : CubeMifTraceFlag
	{
	}
}
