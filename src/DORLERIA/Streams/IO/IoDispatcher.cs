/*
 * Runs I/O dispatcher tasks through an event-driven state object. Start marks a task as dispatched
 * and queues a StartEvent, and Complete queues a CompleteEvent. Tasks that are not I/O begin
 * directly inside the start handler. I/O tasks go into a FIFO queue and begin on the thread pool,
 * at most one at a time. When a running I/O task completes, its slot is freed and the queue is
 * flushed so the next queued task starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Diagnostics;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Contexts;
using Common;
using Common.Stateful;
using Security;

namespace DORLERIA.Streams.IO
{
	internal class IoDispatcher : StatefulObject,IIoDispatcher
	{
		private class StartEvent : EventBase
		{
			public IIoDispatcherTask Task { get; }

			public StartEvent(IIoDispatcherTask task)
			{
				Task = task;
			}

			public override string ToString()
			{
				return base.ToString() + "(" + Task?.ToString() + ")";
			}
		}

		private class CompleteEvent : EventBase
		{
			public IIoDispatcherTask Task { get; }

			public CompleteEvent(IIoDispatcherTask task)
			{
				Task = task;
			}
		}

		private bool UseQueue => false;
		private readonly HashSet<IIoDispatcherTask> _pendingtasks;
		private readonly HashSet<IIoDispatcherTask> _running;
		private readonly Queue<IIoDispatcherTask> _queue;
		/// <summary>
		/// With a limit of 1, QueueFlush starts a queued I/O task only when none is running, so I/O
		/// tasks run one after another in enqueue order.
		/// </summary>
		private const int MaximumNumberOfParallelTasks = 1;

		public IoDispatcher()
		{
			_pendingtasks = new HashSet<IIoDispatcherTask>();
			_running = new HashSet<IIoDispatcherTask>();
			_queue = new Queue<IIoDispatcherTask>();
			AddHandler<StartEvent>(ProcessStart);
			AddHandler<CompleteEvent>(ProcessComplete);
		}

		protected bool ShowQueue => false;

		protected void Check(bool condition,string? message = null)
		{
			if(!condition)
			{
				throw new ApplicationException(message ?? "M4302-04: dispatcher check error.");
			}
		}

		public void Start(IIoDispatcherTask iotask)
		{
			// A task can be started only once; a second Start throws here before any event is
			// queued.
			Check(!iotask.WasDispatched);
			iotask.WasDispatched = true;
			QueueEvent(new StartEvent(iotask));
		}

		/* This function is called by <task.SetComplete> to request that the dispatcher
		 * initiate a wind up of the task at its next opportunity.
		 */
		public void Complete(IIoDispatcherTask iotask)
		{
			QueueEvent(new CompleteEvent(iotask));
		}

		private void ProcessStart(StartEvent e)
		{
			var success = false;
			Exception? error = null;
			var task = e.Task;

			try
			{
				// Add returns false for a task that is already pending; success then stays false
				// and the task is completed at once with a null error.
				if(_pendingtasks.Add(task))
				{
					if(task.IsIO)
					{
						success = QueueWrite(task);
					}
					else
					{
						task.Begin();
						success = true;
					}
				}
			}
			catch(Exception x)
			{
				error = x;
			}
			// Reached for a duplicate task or when QueueWrite or Begin threw; the task is
			// completed with the caught error, if any.
			if(!success)
			{
				task.SetComplete(error);
			}
		}

		private void ProcessComplete(CompleteEvent e)
		{
			var task = e.Task;

			_pendingtasks.Remove(task);
			// Only tasks placed in _running by QueueFlush are found here; removing one frees the
			// slot for the next queued I/O task.
			if(_running.Remove(task))
			{
				if(task.IsIO)
				{
					QueueFlush();
				}
				else
				{
					Warning(true,"M4496-13: non I/O task was removed.");
				}
			}
		}

		private bool QueueWrite(IIoDispatcherTask task)
		{
			Check(IsProcessing);
			Trace(ShowQueue,"M4496-11: +++++ QUEUE [" + task + "] ...");
			_queue.Enqueue(task);
			QueueFlush();
			// This always reports success, because errors from a queued Begin surface later
			// through SetComplete on the pool thread, not here.
			return true;
		}

		private void QueueFlush()
		{
			Check(IsProcessing);
			while(_running.Count < MaximumNumberOfParallelTasks && 0 < _queue.Count)
			{
				var task = _queue.Dequeue();
				_running.Add(task);
				Trace(ShowQueue,"M4496-11: ----- QUEUE [" + task + "] ...");
				// Begin runs off the event thread; an exception it throws is passed to SetComplete
				// instead of being left in an unobserved task.
				Task.Factory.StartNew(() =>
				{
					try
					{
						task.Begin();
					}
					catch(Exception x)
					{
						task.SetComplete(x);
					}
				});
			}
		}
	}
}
