/*
 * Empty class deriving from NetworkTraceFlag; with no access modifier it is internal.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	class SocketAdapterEventsTraceFlag : NetworkTraceFlag
	{
	}
}
