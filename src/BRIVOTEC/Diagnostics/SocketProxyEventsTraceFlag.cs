/*
 * Empty internal class deriving from SocketProxyTraceFlag, with no members.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	internal class SocketProxyEventsTraceFlag : SocketProxyTraceFlag
	{
	}
}
