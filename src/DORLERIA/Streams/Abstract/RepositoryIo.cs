using System;
using System.IO;
using System.Threading.Tasks;
using Common;
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO;
using DORLERIA.Repositories;

namespace DORLERIA.Streams.Abstract
{
	using DORLERIA.Exceptions;

	/// <summary>
	/// Base clase for trace support in enacting, dispatching, and base task objects.
	/// Defines the trace enabling calls <c>ShowIO</c> and <c>Verbose</c>.
	/// </summary>
	public abstract class RepositoryIoBase
	{
		protected IRepositoryManager Manager => RepositoryManager.Instance;

		public RepositoryIoBase()
		{ }

		#region -- Diagnostic Trace --
		
		protected virtual bool Verbose => false;
		
		/// <summary>
		/// Turned on at run time through the IO trace flag, whereas Verbose is fixed at false
		/// unless overridden.
		/// </summary>
		protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryIOTraceFlag));
		protected virtual bool ShowRemoteIO => true;
		
		public override string ToString()
		{
			return this.GetType().Name;
		}

		/// <summary>
		/// Calls to this method are dropped in builds without DEBUG.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition)
				Common.Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		/// <summary>
		/// This overload has an empty body, so even in DEBUG builds messages passed to it are
		/// discarded.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		protected void Trace(bool condition, string message, params object[] data)
		{ }
		
		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
				Common.Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		protected void Check(bool condition, string message = null)
		{
			if (!condition)
				throw new ApplicationException(message ?? "M4257-01: repository stream check error.");
		}
		#endregion
	}

	/// <summary>
	/// Provides base protocol for read task objects.
	/// </summary>
	internal abstract class RepositoryReadTask : RepositoryTask<RepositoryReadResult>
	{
		protected RepositoryReadTask() : base() { }
	}

	/// <summary>
	/// Provides support to read the entire content segment of the static store.
	/// </summary>
	internal abstract class RepositoryReadBufferBaseTask : RepositoryReadTask
	{
		protected byte[] Buffer { get; }
		protected Int32 BufferOffset { get; }
		protected Int32 ContentOffset { get; }
		protected Int32 Length { get; }

		/// <summary>
		/// Offsets and count are narrowed to 32 bits without a check; values above Int32.MaxValue
		/// wrap around.
		/// </summary>
		public RepositoryReadBufferBaseTask(Int64 contentoffset, byte[] buffer, Int64 bufferoffset, Int64 count)
		{
			Buffer = buffer;
			BufferOffset = (Int32)bufferoffset;
			ContentOffset = (Int32)contentoffset;
			Length = (Int32)count;
		}
	}

	/// <summary>
	/// Base class for repository tasks.
	/// 
	/// A task object contains the context data needed by a delegate to read from or write to
	/// one of the repositories of the associated DORLERIA file handle. A task object serves:
	///  - to provide control parameters needed to perform the task appropriate to the hosting system.
	///  - and to collect the result of the delegate.
	/// Otherwise, a task object can be handled nearly the same on the local host and on the repository host.
	/// 
	/// Additionally, every task object carries diagnostic support with a unique object ID, and a set of trace calls,
	/// which are turned on or off by enabling the respective diagnostic flags.
	/// </summary>
	public abstract class RepositoryTask<R> : IIoDispatcherTask, IDisposable
		where R : new()
	{
		public IoContext CIO { get; set; }

		/// <summary>
		/// First error message of the enclosed repository operation.
		/// </summary>
		public Exception Error { get; protected set; }

		public int ID { get; }

		// Default setting.
		public virtual bool IsIO { get; } = false;

		/// <summary>
		/// The task completion source used to produce a task objet that represents the progress and completion of any IO-bound operation.
		/// </summary>
		protected TaskCompletionSource<R> CompletionSource { get; }

		protected RepositoryManager Manager => RepositoryManager.Instance;
		public R Result { get; protected set; }
		public bool WasDispatched { get; set; }

		public RepositoryTask() : base()
		{
			ID = ObjectIDFactory.Allocate();

			// Passing this as the state makes the task's AsyncState point back to the repository
			// task object.
			CompletionSource = new TaskCompletionSource<R>(this);

			Result = new R();
		}

		#region -- Diagnostic Trace --
		
		protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryTaskVerboseTraceFlag));
		protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryIOTraceFlag));
		protected virtual bool ShowWarnings => this.Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAWarningsTraceFlag));
		
		public override string ToString()
		{
			return GetType().Name.TrimSuffix("Task") + "(" + ID.ToString() + ")";
		}

		/// <summary>
		/// Obtain a preformatted descriptor of this object with optional indentation depth.
		/// </summary>
		/// <param name="depth">Indentation depth.</param>
		/// <returns>Returns a string representing this instance in a hierarchical context.</returns>
		public virtual string ToDebugString(int depth = 0) 
		{
			return new string(' ', depth) + ToString();
		}

		[System.Diagnostics.Conditional("DEBUG")]
		protected void Trace(bool condition, string message, params object[] data)
		{ }

		[System.Diagnostics.Conditional("DEBUG")]
		protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition)
				Common.Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
				Common.Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		protected void Check(bool condition, string message = null)
		{
			if (!condition)
				throw new ApplicationException(message ?? "M4293-05: repository task check error.");
		}
		#endregion

		#region -- Disposable pattern --

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{ }

		#endregion

		/// <summary>
		/// Start a new dispatch for the current repository task instance.
		/// 
		/// Do not call multiple times or from derived classes.
		/// </summary>
		public Task<R> Start()
		{
			// The task is taken before OnStart, since dispatch may complete it, even
			// synchronously, before Start returns.
			var task = this.CompletionSource.Task;

			this.OnStart();

			return task;
		}

		// Default pass through
		public virtual void Begin()
		{ }


		public virtual void SetComplete(Exception error = null)
		{
			// A complete state denotes that the task has been processed by the IO dispatcher.
			this.Error = error;

			// Only tasks that went through the dispatcher are reported back to it.
			if (this.WasDispatched)
				Manager.IoDispatcher.Complete(this);

			if (this.CIO != null)
				this.CIO.ReportTask(this, error);

			// Signal done to the main task.
			if (error == null)
				this.CompletionSource.SetResult(this.Result);

			else {
				this.Warning(Verbose, "W4302-25: DORLERIA repository task [" + this + "] failed: " + error.PruneToSignificant().Message, error);

				this.CompletionSource.SetException(error);
			}
		}

		protected virtual void OnStart()
		{
			Manager.IoDispatcher.Start(this);
		}
	}

	/// <summary>
	/// Base class for write task objects.
	/// </summary>
	public abstract class RepositoryWriteTask : RepositoryTask<RepositoryWriteResult>
	{
		public RepositoryWriteTask() : base() { }
	}

	/// <summary>
	/// Provides support to write to a content section of the static store.
	/// </summary>
	internal abstract class RepositoryWriteSectionTask : RepositoryWriteTask
	{
		/// <summary>
		/// Logical stream position relative to raw data of the items within the section, if applicable.
		/// </summary>
		public long ContentOffset { get; }

		public StreamSection Section { get; }

		public RepositoryWriteSectionTask(StreamSection section, long contentoffset) : base()
		{
			ContentOffset = contentoffset;
			// Null is rejected, so a constructed task always has a section.
			Section = section ?? throw new ArgumentNullException(nameof(section));
		}

	}

}
