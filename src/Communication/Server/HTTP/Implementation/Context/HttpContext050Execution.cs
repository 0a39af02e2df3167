/*
 * Runs the request handler for a context and drives it to completion through queued events.
 * OnExecuteInitiate hands the context to the server's execute queue. When ExecuteRunEvent arrives
 * in a state that can execute, the handler is looked up by raw URL and is either begun as an
 * asynchronous handler or run on a lowest-priority scheduler work item. Completion, waiting and
 * failure all come back as events. ExecState records whether the handler finished or failed, and
 * OnExecuteContinue finishes the response only once completion is allowed.
 */
using System;
using Common;
using Communication.Interfaces;
using Communication.Interfaces.HTTP;
using Communication.Server.HTTP.Abstract;
using Scheduling;
using static Communication.Server.HTTP.Implementation.Context.HttpContext000Abstract;

namespace Communication.Server.HTTP.Implementation.Context;

public abstract class HttpContext050Execution : HttpContext040Diagnostics
{
	private ExecState _estate;

	/// <summary>
	/// Timeout given to the context timer while an async handler runs; 0 means no limit has been
	/// set yet.
	/// </summary>
	private double _durationlimit;

	private IHttpHandlerWrapper _handler;

	protected HttpContext050Execution()
	{
		_estate = default(ExecState);
		AddHandler<ExecuteRunEvent>(ProcessExecuteRun);
	}

	protected sealed override void OnExecuteInitiate()
	{
		// The flag stops a repeated initiate from starting the response or queuing the context a
		// second time.
		if (!_executeinitiated)
		{
			_executeinitiated = true;
			StartResponse();
			// If the server refuses to queue the context, ServerBusy is posted instead.
			if (!Info.QueueExecute(this))
			{
				PostEvent(Event.ServerBusy);
			}
		}
	}

	private void OnExecuteRun()
	{
		try
		{
			Info.ReportContext(this, HttpServerClientEvent.ExecuteRun);
			_handler = S.GetHandler(this, Request.RawUrl);
			ClearExecutionDurationLimit();
			// Async handlers are begun right here; the others run later on a scheduler work item.
			if (_handler is IHttpAsyncHandler)
			{
				ExecuteAsynchronousHandler();
			}
			else
			{
				Scheduler.QueueWork(ExecuteHandlerWorkItem, Priority.Lowest);
			}
		}
		catch (Exception error)
		{
			QueueEvent(new ExecuteErrorEvent(error));
		}
	}

	protected override void OnExecuteAsyncStarted()
	{
		SetState(new Executing());
		// A zero limit, as left by ClearExecutionDurationLimit, is raised to 1.0, so the timer is
		// never set with zero.
		if (0.0 == _durationlimit)
		{
			_durationlimit = 1.0;
		}
		if (S.EnableExecuteTimeout)
		{
			SetContextTimer(_durationlimit);
		}
		_estate.AsyncStart();
	}

	protected override void OnExecuteAsyncWait()
	{
		_estate.AsyncWait();
		// If the handler has already completed, continue at once; otherwise OnExecuteCompleted
		// queues the continue later.
		if (_estate.Completed)
		{
			QueueEvent(new ExecuteContinueEvent());
		}
	}

	protected override void OnExecuteContinue()
	{
		if (!_estate.CanComplete)
		{
			return;
		}
		if (R == null)
		{
			QueueEvent(new ErrorEvent(new InvalidOperationException("E2332-02: HTTP response unavailable.")));
			return;
		}
		R.FinishWrite();
		Info.ReportContext(this, HttpServerClientEvent.ExecuteCompleted);
		// Only Executing moves on to WriteHeader; in any other state the response is finished but
		// the state is kept.
		if (State is Executing)
		{
			SetState(new WriteHeader());
		}
	}

	protected override void OnExecuteError(Exception error)
	{
		// Marks the execution as done and failed before the error reply is emitted, so the
		// continue it queues can complete.
		_estate.Completed = true;
		_estate.HasFailed = true;
		EmitErrorResponse(error);
	}

    protected override void OnExecuteCompleted()
	{
		// Completion outside the executing, reading and writing states is only warned about, and
		// is ignored silently in Closing or Final.
		if (State is not Executing and not ReadContent and not WriteHeader and not WriteContent)
		{
			if (State is not Closing and not Final)
			{
				Warning("W2075-78: HTTP unexpected [OnExecuteCompleted] in state [" + State?.ToString() + "].");
			}
		}
		else
		{
			// Request content the handler left unread prevents reuse, so the connection is marked
			// to close afterwards.
			if (!IsContentReaderCompleted || State is ReadContent)
			{
				Warning("W2075-07: HTTP handler [" + _handler?.ToString() + "] did not process request data, cancel connection after.");
				_mustcloseafter = true;
			}
			_estate.Completed = true;
			QueueEvent(new ExecuteContinueEvent());
		}
	}

	protected override void OnEnterCompleted()
	{
		base.OnEnterCompleted();
		_handler = null;
	}

	protected override void ResetPerRequestVariables()
	{
		base.ResetPerRequestVariables();
		_estate = default(ExecState);
	}

	private void ProcessExecuteRun(ExecuteRunEvent e)
	{
		// ExecuteRunEvent in a non-executing state is reported, except in Final, where it is
		// dropped.
		if (State is ICanExecute)
		{
			OnExecuteRun();
		}
		else if (State is not Final)
		{
			ReportUnhandledEvent(e);
		}
    }

    private void ClearExecutionDurationLimit()
	{
		_durationlimit = 0.0;
	}

	private void SetDurationLimit(double limit)
	{
		_durationlimit = limit;
	}

	private void ExecuteHandlerWorkItem()
	{
		try
		{
			// The work item may run after the server has stopped; the thrown error becomes an
			// execute error.
			if (!S.IsRunning)
			{
				throw new InvalidOperationException("E2754-18: HTTP context [" + ID + "] server is not running.");
			}
			if (_handler is IHttpAsyncHandler)
			{
				ExecuteAsynchronousHandler();
			}
			else
			{
				ExecuteSynchronousHandler();
			}
		}
		catch (Exception error)
		{
			QueueEvent(new ExecuteErrorEvent(error));
		}
	}

	private void ExecuteSynchronousHandler()
	{
		ValidateEventProcessing(inside: false);
		// ExecuteCompletedEvent is queued only if Process returns without throwing.
		_handler.Process(this, null, null);
		QueueEvent(new ExecuteCompletedEvent());
	}

	private void ExecuteAsynchronousHandler()
	{
		IHttpAsyncHandler ihah = (IHttpAsyncHandler)_handler;
		// Handlers that expose their own duration limit supply it; all others get the default.
		IHttpAsyncHandlerTimeout ihaht = ihah as IHttpAsyncHandlerTimeout;
		if (ihaht != null) {
            SetDurationLimit(ihaht.DurationLimit);
        } else {
            SetDurationLimit(HttpContextLocal.DurationLimitDefault);
        }

        try
        {
            // The start event is queued before BeginProcessRequest, and the wait event in finally,
            // so the wait follows even when begin throws.
            QueueEvent(Event.ExecuteAsyncStart);
            ihah.BeginProcessRequest(this, ExecuteHandlerCompleted, null);
        }
        catch (Exception ex)
        {
            Warning("W4507-12: HTTP handler [" + ihah?.ToString() + "] failed: " + ex.PruneToSignificant().Message, ex);
            QueueEvent(new ExecuteErrorEvent(ex));
        }
        finally
        {
            QueueEvent(Event.ExecuteAsyncWait);
        }
    }

    private void ExecuteHandlerCompleted(IAsyncResult ar)
	{
		try
		{
			// Exceptions from EndProcessRequest become execute errors, as does a handler that is
			// no longer asynchronous.
			if (_handler is IHttpAsyncHandler asyncHandler)
			{
				asyncHandler.EndProcessRequest(ar);
				QueueEvent(new ExecuteCompletedEvent());
			}
			else
			{
				throw new InvalidOperationException("E2952-01: HTTP handler not supported.");
			}
		}
		catch (Exception ex)
		{
			Warning("W2076-01: HTTP complete [ExecuteHandlerCompleted] error [" + ex.GetType().Name + "]:", ex);
			QueueEvent(new ExecuteErrorEvent(ex));
		}
	}
}
