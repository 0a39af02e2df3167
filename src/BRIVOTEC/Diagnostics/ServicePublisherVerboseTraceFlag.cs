/*
 * Empty class deriving from ServicePublisherTraceFlag; it declares no members.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public class ServicePublisherVerboseTraceFlag : ServicePublisherTraceFlag
	{
	}
}
