namespace Common.Diagnostics
{
	/// <summary>
	/// An identifier used to describe a scoped wait on a thread control.
	/// </summary>
	public class WaitableContextWaiting {}
}
