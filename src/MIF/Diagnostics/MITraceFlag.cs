/*
 * Declares marker classes for trace switches. Code checks them by type through
 * ClassTrace.IsTraceEnabled, as it does for the component I/O and verbose flags.
 * MIProxyWarningsTraceFlag derives from MIWarningsTraceFlag.
 */
using Common;

namespace MIF.Diagnostics
{
	public abstract class MITraceFlag
	{
		protected MITraceFlag()
		{
		}
	}

	public class MIWarningsTraceFlag : MITraceFlag
    {
    }

    public class MIComponentIOTraceFlag : MITraceFlag
    {
    }

    public class MIComponentVerboseTraceFlag : MITraceFlag
    {
    }

    public class MIProxyStateTraceFlag : MITraceFlag
    {
    }

    public class MIProxyEventsTraceFlag : MITraceFlag
    {
    }

    public class MIProxyWarningsTraceFlag : MIWarningsTraceFlag
    {
    }

    public class MINamedPipeProviderEventsTraceFlag : MITraceFlag
    {
    }

    public class MINamedPipeProviderVerboseTraceFlag : MITraceFlag
    {
    }

    public class MIDwsWebIOTraceFlag : MITraceFlag
    {
    }
}
