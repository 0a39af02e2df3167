/*
 * Holds one master-list journal per consensus key for a node, creating each on demand, and links
 * distributed states to the node's database and the function driver. Write inserts a state's
 * master list into its journal and records it in the database when the journal accepts it. A state
 * without a master list has its key dropped through Loose. Attachment reads and writes go to the
 * function driver keyed by the state's key bytes, and writes are allowed only in the Master state.
 * The journal table is guarded by a lock on itself.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Database.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.CongregationStates;
using BRIVOTEC.Consensus.Repository;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Consensus;

public class DistributedStateRepository {
	readonly Dictionary<ConsensusKey, MasterListJournal> _table;
	protected IBRIVOTECDA Database { get { return this.Node.Database; } }

	public IConsensusNode Node { get; }

	public DistributedStateRepository(IConsensusNode node){
		this.Node = node ?? throw new ArgumentNullException("node");
		_table = new Dictionary<ConsensusKey, MasterListJournal>();
	}

	protected bool ShowIO => false;
	protected bool ShowLifeCycle => false;

	public override string ToString() { return "DSR(" + this.Node?.ToString() + ")"; }

	void Trace(bool condition, string message){ if(condition){ } }

	/// <summary>
	/// Only a key that already has a journal is released in the database and removed from the
	/// table; an unknown key is ignored.
	/// </summary>
	public void Loose(ConsensusKey key){
		var entry = this.GetEntry(key, false);
		if(entry != null) {
			this.Database.LooseMasterList(this.Node.Address, key);
			lock(_table){ _table.Remove(key); }
		}
	}

	public IEnumerable<MasterList> ReadHistory(ConsensusKey key){
		var entry = this.GetEntry(key, false);
		// Returns null when no journal exists for the key.
		return entry?.Read();
	}

	public IEnumerable<AttachResult> ReadAttachments(IDistributedState ds, IFunctionCallContext fcc, QueryParameters query){
		var request = new QueryRequest();
		request.AnchorKey = ds.Key.Bytes;
		request.Parameters = query;
		return CUBEFunctionDriver.Query(fcc, request).Attachments;
	}

	public void Write(IDistributedState ds){
		if(ds.State is ConsensusStateWithMasterList state){
			//	1)	Retrieve the existing journal or create a new one.
			//	2)	Insert the master list.
			var entry = this.GetEntry(ds.Key, true);
			// Insert reports whether the journal took the master list. Only then is the list
			// captured in the database, together with the routing version and quotient of the
			// state's node.
			if(entry.Insert(state.ML)) {
				//	3)	Log to database if the master list is newer that the previously recorded one.
				var vector = ds.Node.Routing;
				this.Database.CaptureMasterList(this.Node.Address, state.ML, vector.Version, vector.Quotient);
			}

			Trace(ShowIO, "DS-W " + ds.Key?.ToString() + ": " + state.ML?.ToString() + " " + state.IsSynchronized.ToString());
		} else {
			// A state that carries no master list discards the stored journal for its key.
			this.Loose(ds.Key);
		}
	}

	public IEnumerable<AttachResult> WriteAttachments(IDistributedState ds, IFunctionCallContext fcc, IEnumerable<AttachParameters> attachments){
		var entry = this.GetEntry(ds.Key, true);

		// Attachments are written only while the state is Master; any other state raises E4081-11.
		if(ds.State is Master) {
			var request = new AttachRequest();
			request.AnchorKey = ds.Key.Bytes;
			request.Parameters = attachments.ToList();
			return CUBEFunctionDriver.Attach(fcc, request).Results;
		} else {
			throw new InvalidOperationException("E4081-11: DSR cannot write attachments in state [" + ds.State?.ToString() + "].");
		}
	}

	public MasterListJournal GetEntry(ConsensusKey key, bool create){
		MasterListJournal entry;
		lock(_table){
			//	Attempt to get the entry.
			if(!_table.TryGetValue(key, out entry) & create){
				entry = new MasterListJournal(this, key);
				_table.Add(key, entry);
			}
		}
		return entry;
	}

	void RemoveEntry(MasterListJournal entry){
		if(_table.Remove(entry.Key)) {
			Trace(this.ShowLifeCycle, "----- unload [" + this.Node.Address?.ToString() + "," + entry.Key?.ToString() + "]");
		}
	}
}
