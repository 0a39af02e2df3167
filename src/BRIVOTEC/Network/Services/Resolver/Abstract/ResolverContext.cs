using System;
using System.Linq;
using Common;

namespace BRIVOTEC.Network.Services.Resolver.Abstract
{
	/// <summary>
	/// This is the base class for all resolver contexts. A resolver context is a task that has to be transacted by the
	/// service resolver.
	/// </summary>
	internal abstract class ResolverContext
	{
		public Exception Error { get; protected set; }
		public event EventHandler Completed;
		public int ID { get; }
		public bool IsCompleted { get; private set; }
		protected bool IsContextCompleted { get; set; }
		public bool Verbose { get; set; }

		public ResolverContext(ResolverContext parent)
		{
			ID = ObjectNumberFactory.GetNextID();
			Parent = parent;
		}

		public ResolverContext Parent { get; internal set; }

		public override string ToString() => GetType().Name + "(" + ID + ")";

		protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition) {
				Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
			}
		}

		public ResolverContext WithParent(ResolverContext parent)
		{
			Parent = parent;
			return this;
		}

		public void SetComplete(Exception error = null)
		{
			// Marking done happens once; later calls do not replace an existing error.
			if (!IsContextCompleted) {
				Error = Error ?? error;
				IsContextCompleted = true;
			}

			if (!IsCompleted) {
				// Completed is set and raised at most once; the parent is asked to re-check each
				// time until then.
				if (IsCompleted = CheckCompleted()) {
					OnContextCompleted();
					Completed?.Invoke(this, null);
				}

				if (Parent != null) {
					Parent.TryComplete();
				}
			}
		}

		protected virtual void TryComplete()
		{
			if (CheckCompleted()) {
				SetComplete();
			}
		}

		protected virtual bool CheckCompleted() => IsContextCompleted;

		/// <summary>
		/// This subclass hook is called from SetComplete() when we complete for the first time.
		/// </summary>
		protected virtual void OnContextCompleted()
		{}
	}
}
