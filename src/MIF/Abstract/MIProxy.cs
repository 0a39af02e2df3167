/*
 * Runs an MI source as an event-driven state machine that dispatches queued queries one at a time
 * through the abstract QueryStart, and each query's completion triggers the next dispatch.
 * Entering Failed counts a failed attempt and hands the failure's error to the current query and
 * to the queue. TickEvents then queue a StartEvent once the attempt counter's timeout has passed
 * since the failure.
 */
using System;
using Common;
using Common.Stateful;
using MIF.Converters;

namespace MIF.Abstract
{
	using static LogMessageExtensions;

	public abstract class MIProxy : MISourceBase
	{
		/// <summary>
		/// Failed and every connected state derive from IdleState, so IsReady is also true after a
		/// failure or while connected.
		/// </summary>
		public bool IsReady     => State is IdleState;
		public bool IsConnected => State is ConnectedState;

		protected abstract class IdleState : StatefulObject.StateBase { }
		protected class Failed : IdleState
		{
			public Exception Error       { get; }
			public DateTime  TimeEntered { get; }

			public Failed(Exception ex)
			{
				Error       = ex;
				TimeEntered = DateTime.UtcNow;
			}

			public override string ToString()
			{
				return $"{base.ToString()}({Error?.GetType()?.Name})";
			}
		}

		protected abstract class ConnectedState : IdleState { }

		protected class  StartEvent : StatefulObject.EventBase {}
		private class QueryCompletedEvent : StatefulObject.EventBase
		{
			public  QueryEvent Trigger  { get; }
			public QueryCompletedEvent(QueryEvent trigger) { Trigger = trigger; }
		}
		protected class  TickEvent  : StatefulObject.EventBase {}

		private readonly WaitableEventQueue<QueryEvent> _queryqueue;
		private readonly SigmoidTimer                   _attemptcounter;

		/// <summary>
		/// The query accepted by QueryStart and not yet completed; null means the next queued query
		/// may be dispatched.
		/// </summary>
		private QueryEvent _current;

		protected abstract bool QueryStart(QueryEvent e);

		public MIProxy()
		{
			_attemptcounter = new SigmoidTimer();
			_queryqueue     = new WaitableEventQueue<QueryEvent>();

			this.AddHandler<StartEvent>(ProcessStart);
			this.AddHandler<QueryEvent>(ProcessQuery);
			this.AddHandler<QueryCompletedEvent>(ProcessQueryCompleted);
			this.AddHandler<TickEvent>(ProcessTick);
		}

		// This method should only be called by the client process
		// who owns and drives this source via events.
		// Threads in remote processes must create and queue their own TickEvent.
		public void OnTick()
		{
			QueueEvent(new TickEvent());
		}

		protected override void OnStateChanged(StatefulObject.StateBase sold, StatefulObject.StateBase snew)
		{
			base.OnStateChanged(sold, snew);

			// The error goes first to the running query, then to every query still waiting in the
			// queue.
			if (snew is Failed failed)
			{
				_attemptcounter.Report(false);

				QueryComplete(failed.Error);

				_queryqueue.Complete(failed.Error);
			}
			else if (snew is ConnectedState)
			{
				_attemptcounter.Report(true);
			}
		}


		protected virtual void ProcessStart(StartEvent e)
		{
		}

		private void ProcessQuery(QueryEvent e)
		{
			_queryqueue.Enqueue(e);

			QueryTrigger();
		}

		private void ProcessQueryCompleted(QueryCompletedEvent e)
		{
			// _current is null when QueryStart rejected the query, because that query is completed
			// at once without becoming current; its completion event must still trigger the next
			// dispatch.
			if (e.Trigger==_current || _current==null)
			{
				_current = null;

				QueryTrigger();
			}
			else ReportUnhandledEvent(e);
		}

		protected virtual void ProcessTick(TickEvent e)
		{
			if (State is Failed failed)
			{
				var timeout = _attemptcounter.Timeout;
				// The timeout is in seconds: for a failure entered at 10:00:00 with a timeout of
				// 30, a tick at 10:00:31 queues a StartEvent, while a tick at 10:00:20 does
				// nothing.
				if (failed.TimeEntered.AddSeconds(timeout)<DateTime.UtcNow)
				{
					QueueEvent(new StartEvent());
				}
			}
		}


		protected virtual void QueryTrigger()
		{
			QueryEvent? dequeued = null;
			try
			{
				// Dispatch happens only when no query is current, so at most one query runs at a
				// time.
				if (_current==null && 0<_queryqueue.Count)
				{
					dequeued = _queryqueue.Dequeue();
					QueueDispatch(dequeued);
				}
			}
			catch (Exception ex)
			{
				// If dequeuing or dispatching throws, the dequeued query is completed with the
				// exception so its waiting task ends, and the error goes to ProcessError as an
				// ErrorEvent.
				dequeued?.Complete(ex);
				QueueEvent(new ErrorEvent(ex));
			}
		}

		protected virtual void QueueDispatch(QueryEvent e)
		{
			// The handler is attached before QueryStart, so a query that is completed right away
			// or is rejected below still raises a QueryCompletedEvent.
			e.OnComplete += (sender, args) => QueueEvent(new QueryCompletedEvent(e));

			var analyzer = new MIQueryAnalyzer(e.Parameters);

			Trace(ShowIO, $"M4107-06: MI <==== query {analyzer.Path.Quote()}", e.Parameters.ToDebugString());

			if (QueryStart(e))
			{
				_current = e;
			}
			else e.Complete(new ApplicationException($"E4098-08: MI proxy [{this}] query event was not accepted."));
		}

		protected virtual void QueryComplete(Exception? error = null)
		{
			_current?.Complete(error);
		}
	}
}
