/*
 * Holds the named-pipe provider type as the only entry of a fixed array.
 */
using System;

using MIF.Provider;

namespace MIF.Configuration
{
	class MIF_ProviderComponentTypeSet
	{
		private static readonly Type[] _types = { typeof(MINamedPipeProvider),
												};
	}
}
