/*
 * Runs synchronization actions one at a time on background tasks, in the order their events
 * arrive. An action starts only after the previous task finishes. That task's continuation
 * completes its event with the task's exception and queues a TriggerNextEvent, which clears the
 * running slot.
 */
using Communication.Interfaces;

namespace Communication.Server.HTTP.Implementation.Session;

public abstract class WebSession07Synchronization : WebSession06Items
{
    private readonly Queue<SynchronizeEvent> _synqueue = [];
    private SynchronizeEvent? _current;

    public WebSession07Synchronization(IWebSessionManager manager):
        base(manager)
    {
        this.AddHandler(new Action<TriggerNextEvent>(e =>
        {
            TryTriggerNext(true);
        }));
    }

    protected override void ProcessSynchronize(SynchronizeEvent e)
    {
        _synqueue.Enqueue(e);
        TryTriggerNext(false);
    }

    private void TryTriggerNext(bool clear)
    {
        if (clear)
        {
            _current = null;
        }

        // For example, with action A running, B stays queued until A's continuation triggers the
        // next step.
        if (_current is null && _synqueue.Any())
        {
            var e = _synqueue.Dequeue();
            _current = e;

            var t = new Task(e.Action);
            t.ContinueWith(t =>
            {
                e.Complete(t.Exception);
                this.QueueEvent(new TriggerNextEvent());
            });
            t.Start();
        }
    }

    private class TriggerNextEvent : SessionEvent;
}
