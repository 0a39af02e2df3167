namespace Common.Diagnostics
{
	/// <summary>
	/// This trace flag can be used to display state-change warnings for an event state machine.
	/// </summary>
	public class EventStateMachineWarningsTraceFlag {}
}
