/*
 * Answers installation checks by attaching a continuation to the library installer's status task
 * and completing the event from it, without waiting.
 */
using System;

namespace SQL2DB.Engine.Implementation;

/// <summary>
/// Complete.
/// </summary>
internal abstract class InProcessEngine15Installation : InProcessEngine13VDB
{
    public InProcessEngine15Installation()
    {
        AddHandler<CheckInstallationEvent>(ProcessingCheckInstallation);
    }

    private void ProcessingCheckInstallation(CheckInstallationEvent e)
    {
        bool started = false;
        Exception fail = null;

        try
        {
            // The continuation copies the status only on success, then completes the event with
            // the task's exception, which is null when the task succeeded.
            LibraryInstaller.Status.ContinueWith((t) =>
            {
                if (t.Exception == null)
                {
                    e.Status = t.Result;
                }
                e.Complete(t.Exception);
            });
            started = true;
        }
        catch (Exception ex)
        {
            fail = ex;
        }
        // If reading the status or attaching the continuation threw, the event is completed here
        // with that exception so its waiter is not left waiting.
        if (!started)
        {
            e.Complete(fail);
        }
    }
}
