/*
 * A base synchronizer trace flag with separate state and events subflags.
 */
using Common;

namespace DORLERIA.Diagnostics;

public class SynchronizerTraceFlag
{
}

public class SynchronizerStateTraceFlag : SynchronizerTraceFlag
{
}

public class SynchronizerEventsTraceFlag : SynchronizerTraceFlag
{
}
