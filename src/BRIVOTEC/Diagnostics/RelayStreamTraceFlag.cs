/*
 * Abstract empty base of the relay stream flags, deriving from NetworkTraceFlag.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public abstract class RelayStreamTraceFlag : NetworkTraceFlag
	{
	}
}
