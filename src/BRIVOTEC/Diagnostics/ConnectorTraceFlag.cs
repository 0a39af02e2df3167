/*
 * Abstract empty base of the connector flag classes, deriving from NetworkTraceFlag.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public abstract class ConnectorTraceFlag : NetworkTraceFlag
	{
	}
}
