using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Diagnostics;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Contexts;
using Common;

namespace DORLERIA.Streams.IO;

public abstract class IoContext : IDisposable
{
	/// <summary>
	/// One current context per thread; contexts created on a thread nest under it until disposed.
	/// </summary>
	private static readonly ThreadLocal<IoContext> _current = new();

	public static IoContext? Current => _current.Value;

	protected int ID { get; }

	public string? Label { get; }

	protected IoContext? Parent { get; }

	protected IoContext? Top { get; }

	public bool IsTop => this == Top;

	public int NestingLevel => Parent != null ? 1 + Parent.NestingLevel : 0;

	private readonly HashSet<IIoDispatcherTask> _tasks;
	private IoContext? _previous;
	private bool _wasdisposed;

	public event DownloadRequestEventHandler DownloadRequest;

	/// <summary>
	/// With no parent given, the thread's current context becomes the parent; the new context then
	/// becomes current until disposed.
	/// </summary>
	public IoContext(string? label = null,IoContext? parent = null)
	{
		ID = ObjectIDFactory.Allocate();
		Label = label;
		Parent = parent ?? Current;
		// Tasks from any nesting level register with the top context, which alone tracks
		// completion.
		Top = Parent == null ? this : Parent.Top;
		Check(Top != null);
		_previous = Current;
		_current.Value = this;
		_tasks = new HashSet<IIoDispatcherTask>();
		IoContextMonitor.Report(this,IoContextStatusCode.Created);
	}

	protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(AONIOContextTraceFlag));

	protected bool ShowDownload => Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryDownloadTraceFlag));

	public override string ToString()
	{
		return "SIO(" + ID + ", " + Label + ")";
	}

	[System.Diagnostics.Conditional("DEBUG")]
	protected void Trace(bool condition,string message,params object[] data)
	{
		if(condition)
		{
			Log.CreateDebug().WithHeader("[{0,-30}] {1}",this,message).WithData(data).Submit();
		}
	}

	protected void Check(bool condition,string? message = null)
	{
		if(!condition)
		{
			throw new ApplicationException(message ?? "M4315-09: I/O context check.");
		}
	}

	public void Dispose()
	{
		Dispose(disposing:true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		// Shares the task lock with TaskReport so completion is reported exactly once, either here
		// or when the last task finishes.
		lock(_tasks)
		{
			if(!_wasdisposed)
			{
				_wasdisposed = true;
				// Restores the previous context; disposing out of nesting order or on another
				// thread would leave the wrong current context.
				_current.Value = _previous;
				// A top context with tasks still pending is reported Disposed; TaskReport reports
				// Completed later.
				IoContextMonitor.Report(this,_tasks.Count == 0 ? IoContextStatusCode.Completed : IoContextStatusCode.Disposed);
			}
		}
	}

	public static IEnumerable<T> GetAncestors<T>()
	{
		var cio = Current;
		while(cio != null)
		{
			if(cio is T t)
			{
				yield return t;
			}
			cio = cio.Parent;
		}
	}

	public static void AddTask(IIoDispatcherTask task)
	{
		var cio = Current;
		if(cio == null)
		{
			throw new NotSupportedException("E4304-06: I/O context unavailable.");
		}
		else
		{
			cio.RegisterTask(task);
		}
	}

	/* These are "default" FP values as compiled-in to the library. */
	public static FragmentationParameters GetDefaultFragmentationParameters()
	{
		return new FragmentationParameters {};
	}

	/* Use this function to acquire the "current" FP parameters, that which are in effect for
	 * data being processed in the "current" context. This function will search up through 
	 * any nested contexts.
	 */
	public static FragmentationParameters GetFragmentationParameters()
	{
		// The nearest enclosing write context that sets fragmentation wins; otherwise the library
		// defaults apply.
		return GetAncestors<RepositoryWriteContext>().Select(e => e.Fragmentation)
			.OfType<FragmentationParameters>().FirstOrDefault()!
			?? GetDefaultFragmentationParameters();
	}

	public void RegisterTask(IIoDispatcherTask task)
	{
		if(task.CIO != null)
		{
			Log.CreateRestraint().WithHeader("R4316-02: @RegisterTask task [" + task + "] was already registered.").WithStackTrace().Submit();
		}
		task.CIO = this;
		// Registration always lands on the top context, whatever context the task was registered
		// through.
		Top!.TaskAdd(task);
	}

	public void ReportTask(IIoDispatcherTask task,Exception? error = null)
	{
		Top!.TaskReport(task,error);
	}

	/* This function is used by a <Reader> to find out if a stream is available for non-monolithic
	 * I/O processing, or for efficiency when a local or remote monolith should be used. The combination
	 * of "download handler" implementations and the capture by closures of particular repositories is
	 * the mechanism for communicating with and conditioning this predicate. The idea is that some
	 * contexts will ask for "no download handlers" indicating these calls aren't prepared to handle
	 * the management of repositories (such as setting the WasProtected flag), or that they are utilized
	 * under different business rules.
	 */
	public DownloadRequestEventArgs TriggerDownloadRequest(byte[] streamkey)
	{
		IoContext? ci;
		List<IoContext> contexts;
		DownloadRequestEventArgs result;

		contexts = new List<IoContext>();
		result = new DownloadRequestEventArgs(streamkey);
		// Walks from this context up to the top, so inner handlers add locations before outer
		// ones.
		for(ci = this; ci != null; ci = ci.Parent)
		{
			try
			{
				ci.ProcessDownloadRequest(result);
			}
			catch(Exception e)
			{
				// A failing handler is logged and skipped so the remaining contexts still get
				// asked.
				Log.CreateWarning().WithHeader("W4313-05: context [" + ci + "] download handler error ignored:")
					.WithData(e).Submit();
			}
			contexts.Add(ci);
		}
		if(Verbose)
		{
			Log.Create(result.Repositories.Count == 0 ? LogSeverity.debug : LogSeverity.debug)
				.WithHeader("M4313-57: stream " + streamkey.To20String() + " context [" + this + "] download found "
					+ result.Repositories.Count + " locations:")
				.WithFormattedData(result)
				.WithData(contexts.ToSeparatorList("\n")).WithStackTrace().Submit();
		}
		return result;
	}

	private void TaskAdd(IIoDispatcherTask task)
	{
		Check(this == Top);
		lock(_tasks)
		{
			_tasks.Add(task);
		}
	}

	private void TaskReport(IIoDispatcherTask task,Exception? error)
	{
		lock(_tasks)
		{
			// Completed is reported only when the removal empties the set after disposal; an
			// unknown task changes nothing.
			if(_tasks.Remove(task) && _tasks.Count == 0 && _wasdisposed)
			{
				IoContextMonitor.Report(this,IoContextStatusCode.Completed,error);
			}
		}
	}

	protected virtual void ProcessDownloadRequest(DownloadRequestEventArgs result)
	{
		if(DownloadRequest != null)
		{
			DownloadRequest(this,result);
		}
	}
}
