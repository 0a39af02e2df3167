/*
 * Empty class deriving from ConnectorTraceFlag; it declares no members.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public class ConnectorWarningTraceFlags : ConnectorTraceFlag
	{
	}
}
