/*
 * Tests the event state machine. Handlers are chosen by the event's runtime type, nearest base
 * first, and a later registration for the same type replaces an earlier one. A waiter gets the
 * error of an event that has no handler or whose handler throws. A state change counts as none
 * only when the very same object is set again.
 */
using Common;
using Common.Exceptions;
using Xunit;

namespace core.tests.Common;

public class EventStateMachineTests
{
    private class Machine : EventStateMachine<object, object>
    {
        public readonly List<string> Changes = new();

        public Machine() : base("initial") { }

        /// <summary>
        /// Records each transition, so the tests can see which SetState calls counted as changes.
        /// </summary>
        protected override void OnAfterStateChange(object sold, object snew) => Changes.Add(sold + ">" + snew);
    }

    private class Open
    {
        /// <summary>
        /// Both Open instances print "open", so only reference identity tells them apart.
        /// </summary>
        public override string ToString() => "open";
    }

    /// <summary>
    /// Request, Refresh and Purge form a chain of subclasses, so Purge has no handler of its own
    /// and falls to Refresh's.
    /// </summary>
    private class Request : WaitableEvent { }
    private class Refresh : Request { }
    private class Purge : Refresh { }

    [Fact]
    public void HandlerIsChosenByRuntimeTypeNearestFirstAndLastAddedWins()
    {
        var machine = new Machine();
        var seen = new List<string>();
        machine.AddHandler<Request>(e => seen.Add("request " + e.GetType().Name));
        machine.AddHandler<Refresh>(e => seen.Add("first refresh"));
        // This handler replaces the Refresh handler above, so "first refresh" never appears.
        machine.AddHandler<Refresh>(e => seen.Add("refresh " + e.GetType().Name));

        machine.QueueEvent(new Request());
        // Purge has no handler of its own, so the nearest registered base, Refresh, handles it.
        machine.QueueEvent(new Purge());
        object e = new Refresh();
        // Passed as object, so the handler must be chosen by runtime type.
        machine.QueueEvent(e);

        // The handlers have run by the time QueueEvent returns.
        Assert.Equal(new[] { "request Request", "refresh Purge", "refresh Refresh" }, seen);
    }

    [Fact]
    public void WaiterIsReleasedWithTheErrorOfAnUnhandledOrFailingEvent()
    {
        var machine = new Machine();
        machine.AddHandler<Refresh>(e => throw new InvalidOperationException("refresh failed"));
        // The Purge handler sets the state and completes its event, so processing goes on after
        // the two failures.
        machine.AddHandler<Purge>(e => { machine.SetState("purged"); e.Complete(); });

        var unhandled = new Request();
        machine.QueueEvent(unhandled);
        var failing = new Refresh();
        machine.QueueEvent(failing);
        machine.QueueEvent(new Purge());

        // An event with no handler fails its waiter with UnhandledEventException.
        Assert.IsType<UnhandledEventException>(Assert.ThrowsAny<Exception>(() => unhandled.WaitAndValidate()));
        Assert.Equal("refresh failed", Assert.Throws<InvalidOperationException>(() => failing.WaitAndValidate()).Message);
        Assert.Equal("purged", machine.State);
        // The queue is drained once every event is done.
        Assert.False(machine.IsProcessing);
    }

    [Fact]
    public void OnlyTheSameStateObjectIsNoChange()
    {
        var machine = new Machine();
        var open = new Open();

        machine.SetState(open);
        machine.SetState(open);
        machine.SetState(new Open());

        // Setting the same object again records nothing. A new object with equal text records
        // "open>open".
        Assert.Equal(new[] { "initial>open", "open>open" }, machine.Changes);
    }
}
