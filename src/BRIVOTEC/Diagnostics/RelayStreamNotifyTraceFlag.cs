/*
 * Empty class deriving from RelayStreamTraceFlag; it declares no members.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public class RelayStreamNotifyTraceFlag : RelayStreamTraceFlag
	{
	}
}
