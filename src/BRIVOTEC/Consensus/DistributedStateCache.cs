/*
 * Keeps one in-memory distributed state per consensus key. A state is built from the repository's
 * journal the first time it is requested and dropped once it reports itself expired. Acquire loads
 * or reuses an entry, Dispatch passes a report to every cached state and gathers the messages each
 * one releases, and PerformTasks sweeps out expired entries. Lookups and changes to the dictionary
 * lock on the dictionary itself.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
namespace BRIVOTEC.Consensus;

internal class DistributedStateCache : IDistributedStateCache {
	readonly Dictionary<ConsensusKey, IDistributedState>  _cachetable;
	public int Count { get { return _cachetable.Count; } }
	public IEnumerable<IDistributedState> Entries => GetEntries();

	/// <summary>
	/// Copies the values while holding the lock, so callers enumerate a snapshot while other
	/// threads add or remove entries.
	/// </summary>
	IEnumerable<IDistributedState> GetEntries(){
		lock(_cachetable) {
			return _cachetable.Values.ToList();
		}
	}
	public IConsensusNode Node => this.Repository.Node;
	public DistributedStateRepository Repository { get; }

	public DistributedStateCache(DistributedStateRepository repository){
		this.Repository = repository;
		_cachetable = new Dictionary<ConsensusKey, IDistributedState>();
	}

	protected bool ShowLifeCycle => false;

	public override string ToString() { return "DS(" + this.Node.Address?.ToString() + ")"; }

	protected void Trace(bool condition, string message){ if(condition){ } }

	public IDistributedState Acquire(ConsensusKey key){
		IDistributedState ds;
		lock(_cachetable){
			if(_cachetable.TryGetValue(key, out ds)){
				// An expired entry is removed here and a fresh one is loaded below, so an expired
				// state is never handed back as it is.
				if(ds.IsExpired){
					this.Remove(ds);
					ds = null;
				}
			}
			if(ds == null){
				// Passing true makes the repository create an empty journal when it has none for
				// this key.
				var journal = this.Repository.GetEntry(key, true);
				ds = new DistributedState(Node, key, journal);
				_cachetable[key] = ds;
				Trace(this.ShowLifeCycle, "+++++ loaded [" + this.Node.Address?.ToString() + "," + key?.ToString() + "]");
			}
		}
		return ds;
	}

	public List<Message> Dispatch(Report report){
		var outc = new List<Message>();

		// Entries returns a snapshot, so states added or removed during the dispatch do not affect
		// this loop.
		foreach(var ds in this.Entries){
			try {
				ds.Acquire();
				ds.ReceiveReport(report);
			} finally {
				// Release runs in finally, so a state that was acquired is released even when
				// ReceiveReport throws.
				outc.AddRange(ds.Release());
			}
		}

		return outc;
	}

	public void PerformTasks(){
		IDistributedState[] expired;

		// Expired entries are collected under the lock and removed afterwards, because removing
		// them while enumerating the dictionary's values would invalidate that enumeration.
		lock(_cachetable){
			expired = _cachetable.Values.Where(e => e.IsExpired).ToArray();
		}

		foreach(var ds in expired){
			this.Remove(ds);
		}
	}

	public void Clear(){
	}

	void Remove(IDistributedState ds){
		lock(_cachetable){
			if(_cachetable.Remove(ds.Key)) {
				Trace(this.ShowLifeCycle, "----- unload [" + this.Node.Address?.ToString() + "," + ds.Key?.ToString() + "]");
			}
		}
	}
}
