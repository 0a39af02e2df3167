/*
 * Empty class with no base class; CubeAuthenticationVerboseTraceFlag derives from it.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public class CubeAuthenticationTraceFlag
	{
	}
}
