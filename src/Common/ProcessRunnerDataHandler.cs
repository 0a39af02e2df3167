/*
 * Event handler delegate taking a sender and a ProcessRunnerDataEvent.
 */
namespace Common
{
	public delegate void ProcessRunnerDataHandler(object sender, ProcessRunnerDataEvent e);
}
