/*
 * Abstract empty root class from which the network-related flag classes derive.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public abstract class NetworkTraceFlag
	{
	}
}
