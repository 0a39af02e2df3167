/*
 * Drives a small turnstile state machine to check three things: events queued on a stateful object
 * run one at a time in queue order; an event queued while another thread is processing runs on
 * that thread afterwards; and a trace flag switched on by name turns on event logging. The
 * Turnstile records each handler step and each state exit and entry in Seen, and the header of
 * each submitted log in Logged.
 */
using Common;
using Common.Stateful;
using Xunit;

namespace core.tests.Common;

/// <summary>
/// Trace flag of the test machine below, switched on by name as the programs' -t option does.
/// </summary>
public class TurnstileTraceFlag
{
}

public class StatefulObjectTests
{
    private class Turnstile : StatefulObject
    {
        private class Open : StateBase { }
        private class Coin : EventBase { }
        private class Push : EventBase { public int N; }
        /// <summary>
        /// Entered signals that the Hold handler has started, and Release lets it finish, so a test
        /// can keep the machine busy on a worker thread.
        /// </summary>
        private class Hold : EventBase { public ManualResetEventSlim Entered = new(), Release = new(); }

        public readonly List<string> Seen = new();
        public readonly List<string> Logged = new();

        public Turnstile()
        {
            AddHandler<Coin>(e =>
            {
                Seen.Add("coin");
                // Queued from a handler: runs after this handler, not inside it.
                QueueEvent(new Push { N = 1 });
                SetState(new Open());
                Seen.Add("coin done");
            });
            // Records the state and IsProcessing as the handler sees them, so the expectations
            // show which state a later event ran in.
            AddHandler<Push>(e => Seen.Add($"push{e.N} in {State} processing={IsProcessing}"));
            AddHandler<Hold>(e => { e.Entered.Set(); e.Release.Wait(); Seen.Add("hold"); });
        }

        public void InsertCoin() => QueueEvent(new Coin());
        public void PushArm(int n) => QueueEvent(new Push { N = n });
        public bool Processing => IsProcessing;

        /// <summary>
        /// Holds the machine on another thread until the returned action is called.
        /// </summary>
        public Action HoldOnOtherThread(out Task running)
        {
            var hold = new Hold();
            // A pool thread queues the Hold and blocks inside its handler; waiting on Entered
            // makes sure the machine is busy before the release action is returned.
            running = Task.Run(() => QueueEvent(hold));
            hold.Entered.Wait();
            return hold.Release.Set;
        }

        protected override void OnExitState(StateBase sold) => Seen.Add("exit " + sold);
        protected override void OnEnterState(StateBase snew) => Seen.Add("enter " + snew);
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(TurnstileTraceFlag));
        protected override void SubmitLog(ILogMessageTemplate log) => Logged.Add(log.Header);
    }

    [Fact]
    public void QueuedEventsRunOneAtATimeInOrderAndChangeState()
    {
        using var turnstile = new Turnstile();

        turnstile.InsertCoin();
        turnstile.PushArm(2);

        // Trace: the Coin handler runs through to 'coin done', with the state change (exit
        // Initial, enter Open) inside it; then the Push 1 it queued runs; then Push 2 from PushArm
        // runs, all while processing.
        Assert.Equal(new[]
        {
            "coin", "exit Initial", "enter Open", "coin done",
            "push1 in Open processing=True",
            "push2 in Open processing=True",
        }, turnstile.Seen);
        Assert.False(turnstile.Processing);
    }

    [Fact]
    public async Task EventQueuedWhileAnotherThreadProcessesRunsOnThatThreadAfterIt()
    {
        using var turnstile = new Turnstile();

        var release = turnstile.HoldOnOtherThread(out var running);
        // Returns at once: the holding thread processes this event when its handler ends.
        turnstile.PushArm(7);
        // Nothing is recorded yet, because the Hold handler is still blocked and Push 7 waits
        // behind it.
        Assert.Empty(turnstile.Seen);
        release();
        await running;

        // Push 7 sees state Initial because only Coin changes the state.
        Assert.Equal(new[] { "hold", "push7 in Initial processing=True" }, turnstile.Seen);
    }

    [Fact]
    public void TraceFlagSetByNameTurnsEventTraceOn()
    {
        using var turnstile = new Turnstile();
        turnstile.PushArm(1);
        // With the flag off, ShowEvents is false and this event leaves Logged empty.
        Assert.Empty(turnstile.Logged);

        Assert.True(PartialTypeResolver.TryResolve("TurnstileTraceFlag", null, out var flag));
        ClassTrace.SetTrace(flag, true);
        try
        {
            turnstile.PushArm(2);
        }
        finally
        {
            // Reset in finally so the switched-on trace setting does not carry over into other
            // tests.
            ClassTrace.SetTrace(flag, false);
        }

        Assert.Contains(turnstile.Logged, header => header.Contains("Push"));
    }
}
