/*
 * Empty class deriving from NetworkTraceFlag; it declares no members.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public class ServiceCatalogTraceFlag : NetworkTraceFlag
	{
	}
}
