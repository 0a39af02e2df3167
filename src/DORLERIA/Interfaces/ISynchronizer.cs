/*
 * Contract for a synchronizer that belongs to a collection: it is started, is given change sets
 * through Push, and is stopped, and it exposes a Loaded event beside its IsLoaded flag.
 */
using DORLERIA.Changes;
using System;

namespace DORLERIA.Interfaces
{
	public interface ISynchronizer : IServiceProvider
	{
		ISynchronizerCollection Collection { get; }
		object Repository { get; }
		string Name { get; }
		string URI { get; }
		bool IsLoaded { get; }
		IInterchange Interchange { get; }
		AttributeName BindingName { get; }
		event EventHandler Loaded;
		void Start();
		void Push(ChangeSet cset);
		void Stop();
	}
}
