/*
 * Empty, non-abstract class with no base, from which the publisher flags derive.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
	public class ServicePublisherTraceFlag
	{
	}
}
