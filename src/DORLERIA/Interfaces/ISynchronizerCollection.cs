/*
 * Contract for a set of synchronizers grouped under a string path and a host, with Add plus
 * collection-level Start, Stop, Validate and Push operations.
 */
using DORLERIA.Changes;
using System.Collections.Generic;

namespace DORLERIA.Interfaces
{
	public interface ISynchronizerCollection
	{
		ISynchronizerHost Host { get; }
		string[] Path { get; }
		IEnumerable<ISynchronizer> Synchronizers { get; }
		void Add(ISynchronizer synchronizer);
		void Start();
		void Stop();
		void Validate();
		void Push(ChangeSet cset);
	}
}
