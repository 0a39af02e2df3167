/*
 * Tracks when the namespace becomes ready and lets callers wait for it. WaitReady queues a
 * WaitReadyEvent and waits on it. The handler completes the event at once in Ready, parks it
 * during Initial or Loading, and fails it with InvalidOperationException in any other state.
 * Parked events are completed when the root synchronizer collection loads while the namespace is
 * in an opening state.
 */
using Common;
using System;

namespace DORLERIA.Namespaces.Implementation
{
	public abstract class Namespace14Readiness : Namespace13Interchange
	{
		#region WaitReadyEvent
		private class WaitReadyEvent : WaitableEvent
		{
			#region Overrides
			public override string ToString() { return this.GetType().Name; }
			#endregion
		}
		#endregion

		public override bool IsReady { get { return State is Ready; } }

		private readonly WaitableEventQueue<WaitReadyEvent> _queue;

		protected Namespace14Readiness()
		{
			_queue = new WaitableEventQueue<WaitReadyEvent>();
			this.AddHandler<WaitReadyEvent>(ProcessWaitReady);
		}

		public void WaitReady()
		{
			QueueEvent(new WaitReadyEvent()).WaitAndValidate();
		}

		protected override void OnRootSynchronizerCollectionLoaded()
		{
			ValidateEventProcessing(true);
			// Only an opening state moves to Ready; a root load in any other state leaves both the
			// state and the queue unchanged.
			if (State is OpeningState)
			{
				SetState(new Ready());
				_queue.Complete();
			}
		}

		private void ProcessWaitReady(WaitReadyEvent e)
		{
			if (State is Ready)
				e.Complete();
			else if (State is Initial || State is Loading)
				_queue.Enqueue(e);
			else
				e.Complete(new InvalidOperationException("E2808-06: CUBE namespace [" + this + "] cannot wait ready in state [" + State + "]."));
		}

	}
}
