/*
 * Holds the MI log collector and performance statistics types in a fixed array.
 */
using System;

using MIF.Logging;

namespace MIF.Configuration
{
	class MIF_Logging_ComponentTypeSet
	{
		private static readonly Type[] _types = { typeof(MILogCollector),
												  typeof(MIPerformanceStatistics),
												};
	}
}
