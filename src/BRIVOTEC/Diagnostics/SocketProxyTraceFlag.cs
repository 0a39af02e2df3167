/*
 * Abstract empty base of the socket proxy flags, with no base class.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public abstract class SocketProxyTraceFlag
	{
	}
}
