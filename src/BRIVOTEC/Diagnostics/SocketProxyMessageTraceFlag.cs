/*
 * Empty class deriving from SocketProxyTraceFlag; it declares no members.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public class SocketProxyMessageTraceFlag : SocketProxyTraceFlag
	{
	}
}
