/*
 * Holds the named-pipe proxy and enumerator, session and client types for monitoring in a fixed
 * array.
 */
using System;

using MIF.Monitor;

namespace MIF.Configuration
{
	class MIF_MonitorComponentTypeSet
	{
		private static readonly Type[] _types = { typeof(MINamedPipeProxy),
												  typeof(MINamedPipeEnumerator),
												  typeof(MISession),
												  typeof(MIF.Abstract.IMIClient),
							 					  typeof(MIClient)
												};
	}
}
