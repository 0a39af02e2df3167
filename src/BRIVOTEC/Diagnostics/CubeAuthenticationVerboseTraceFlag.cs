/*
 * Empty class deriving from CubeAuthenticationTraceFlag; it declares no members.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public class CubeAuthenticationVerboseTraceFlag : CubeAuthenticationTraceFlag
	{
	}
}
