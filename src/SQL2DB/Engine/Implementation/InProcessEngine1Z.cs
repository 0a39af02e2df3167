/*
 * Public entry for installation checks: it queues the check event, waits for it to be processed
 * and returns the status the event collected.
 */
using Common;

namespace SQL2DB.Engine.Implementation;

/// <summary>
/// Complete.
/// </summary>
internal abstract class InProcessEngine1Z : InProcessEngine15Installation
{
    public LibraryStatus CheckInstallation()
    {
        CheckInstallationEvent e = QueueEvent(new CheckInstallationEvent());
        e.WaitAndValidate();
        return e.Status;
    }
}
