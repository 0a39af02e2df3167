/*
 * Adds logging helpers and error and dispose events to StatefulObject for MI components. Trace
 * without an explicit flag is gated by the verbose trace flag, and Warning and Assert write to
 * Log. ErrorEvents reach ProcessError, which logs a warning naming the error type and the current
 * state.
 */
using System;
using Common;
using Common.Stateful;
using MIF.Diagnostics;

namespace MIF.Abstract
{
	public abstract class MIStatefulObject : StatefulObject
	{
		protected class ErrorEvent : EventBase
		{
			public Exception? Error { get; }
			public ErrorEvent(Exception? ex)
			{
				Error = ex;
			}
		}

		protected class DisposeEvent : EventBase
		{
		}

		public MIStatefulObject()
		{
			this.AddHandler<ErrorEvent>(ProcessError);
		}

		protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(MIComponentVerboseTraceFlag));

		protected void Trace(string message, params object?[] data)
		{
			Trace(Verbose, message, data);
		}

		protected void Warning(string message, params object[] data)
		{
			Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message)
									.WithData(data)
									.Submit();
		}

		protected void Assert(bool condition, string? message = null)
		{
			// A failed assertion only logs an error with its stack trace; execution continues
			// normally.
			if (!condition)
			{
				Log.CreateError().WithHeader("E4094-03: ##### ASSERTION FAILED #####"+(message==null ? null : "\n"+message))
								 .WithStackTrace()
								 .Submit();
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Disposal is queued as a DisposeEvent for the state machine rather than carried out
			// inline.
			QueueEvent(new DisposeEvent());
		}
		protected virtual void ProcessError(ErrorEvent e)
		{
			var error = e.Error;
			if (error != null)
			{
				Warning($"W4094-02: MI error [{error.GetType().Name}] in state [{State}]: {error.Message}", error);
			}
		}
	}
}
