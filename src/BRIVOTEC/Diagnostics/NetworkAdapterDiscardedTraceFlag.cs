/*
 * Empty class deriving from NetworkAdapterTraceFlag; it declares no members.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public class NetworkAdapterDiscardedTraceFlag : NetworkAdapterTraceFlag
	{
	}
}
