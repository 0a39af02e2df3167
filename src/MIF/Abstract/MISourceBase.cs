/*
 * Serves as the base for MI sources: Query wraps an MIQuery in a QueryEvent, queues it on the
 * state machine and returns the event's task. Subclasses finish a query through QueryComplete,
 * which turns a finished task into an MIResult. That result is an error result when the task
 * failed, was cancelled or returned null. It may then be wrapped under a container path, is stored
 * on the event, and the event is completed with the task's exception.
 */
using System;
using System.Threading.Tasks;
using Common;
using Common.Stateful;
using MIF.Data;
using MIF.Diagnostics;

namespace MIF.Abstract
{
	public abstract class MISourceBase : MIStatefulObject, IMISource
	{
		protected class QueryEvent : StatefulObject.WaitableEventTaskBase<MIQuery,MIResult>
		{
			public QueryEvent(MIQuery parameters) : base(parameters)
			{
			}
		}

		public MISourceBase()
		{
		}

		protected bool ShowIO     =>  ClassTrace.IsTraceEnabled(typeof(MIComponentIOTraceFlag));

		public Task<MIResult> Query(MIQuery query)
		{
			return this.QueueEvent(new QueryEvent(query)).Task;
		}

		protected MIResult CreateResult(string path = null)
		{
			return new MIResult() { Origin        = GetType().Name
								  , ContainerPath = path
								  };
		}

		protected void QueryComplete(QueryEvent e, Task<MIResult> t, string cpath = null)
		{
			MIResult result = null;

			if (t.Exception is null && !t.IsCanceled)
			{
				if (t.Result != null)
				{
					result = t.Result;
				}
				else
				{
					result              = CreateResult();
					result.ErrorMessage = "E4318-06: MI source did not return a result.";
				}
			}
			else
			{
				result              = CreateResult();
				result.ErrorMessage = t.Exception?.ToSummaryString() ?? "MI source query was cancelled.";
			}

			if (cpath != null)
			{
				// With cpath "x", the original result becomes the nested result of a new, empty
				// result whose ContainerPath is "x".
				result = CreateResult().WithNestedResult(result);
				result.ContainerPath = cpath;
			}

			QueryComplete(e, result, t.Exception);
		}

		protected virtual void QueryComplete(QueryEvent e, MIResult result, Exception? error = null)
		{
			Assert(result != null);
			Trace(ShowIO, "M4109-06: MI ====> result " + result.ContainerPath.Quote() + ":", result.ToDebugString());
			e.Result = result;

			e.Complete(error);
		}
	}
}
