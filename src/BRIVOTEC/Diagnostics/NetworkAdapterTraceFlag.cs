/*
 * Abstract empty base of the network adapter flags, deriving from NetworkTraceFlag.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public abstract class NetworkAdapterTraceFlag : NetworkTraceFlag
	{
	}
}
