/*
 * Callbacks through which synchronizers report stopping and queue host events.
 */
using DORLERIA.Namespaces;

namespace DORLERIA.Interfaces
{
	public interface ISynchronizerHost
	{
		void ReportSynchronizerStopping(ISynchronizer argument);
		void QueueEvent(SynchronizerHostEvent e);
	}
}
