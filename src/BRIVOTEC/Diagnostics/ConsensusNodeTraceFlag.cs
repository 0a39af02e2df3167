namespace BRIVOTEC.Diagnostics {
	/// <summary>
	/// CUBE Consensus node
	/// </summary>
	public class ConsensusNodeTraceFlag {
		/// <summary>
		/// Initializes a ConsensusNodeTraceFlag
		/// </summary>
		public ConsensusNodeTraceFlag() { }
	}

	/// <summary>
	/// CUBE Consensus node state
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusNodeTraceFlag" />
	public class BRIVOTECConsensusNodeStateTraceFlag : ConsensusNodeTraceFlag {
		/// <summary>
		/// Initializes a BRIVOTECConsensusNodeStateTraceFlag
		/// </summary>
		public BRIVOTECConsensusNodeStateTraceFlag() { }
	}

	/// <summary>
	/// CUBE Consensus node events
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusNodeTraceFlag" />
	public class BRIVOTECConsensusEventsTraceFlag : ConsensusNodeTraceFlag {
		/// <summary>
		/// Initializes a BRIVOTECConsensusEventsTraceFlag
		/// </summary>
		public BRIVOTECConsensusEventsTraceFlag() { }
	}

	/// <summary>
	/// CUBE Consensus node bulk methods
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusNodeTraceFlag" />
	public class ConsensusNodeContingentTraceFlag : ConsensusNodeTraceFlag {
		/// <summary>
		/// Initializes a ConsensusNodeContingentTraceFlag
		/// </summary>
		public ConsensusNodeContingentTraceFlag() { }
	}

	/// <summary>
	/// CUBE Consensus node setup
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusNodeTraceFlag" />
	public class ConsensusNodeSetupTraceFlag : ConsensusNodeTraceFlag {
		/// <summary>
		/// Initializes a ConsensusNodeSetupTraceFlag
		/// </summary>
		public ConsensusNodeSetupTraceFlag() { }
	}

	/// <summary>
	/// CUBE Consensus node input-output
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusNodeTraceFlag" />
	public class ConsensusNodeIOTraceFlag : ConsensusNodeTraceFlag {
		/// <summary>
		/// Initializes a ConsensusNodeIOTraceFlag
		/// </summary>
		public ConsensusNodeIOTraceFlag() { }
	}

	/// <summary>
	/// CUBE Consensus node replication
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusNodeTraceFlag" />
	public class ConsensusNodeReplicationTraceFlag : ConsensusNodeTraceFlag {
		/// <summary>
		/// Initializes a ConsensusNodeReplicationTraceFlag
		/// </summary>
		public ConsensusNodeReplicationTraceFlag() { }
	}

	/// <summary>
	/// CUBE Consensus node access control
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusNodeTraceFlag" />
	public class ConsensusNodeAccessControlTraceFlag : ConsensusNodeTraceFlag {
		/// <summary>
		/// Initializes a ConsensusNodeAccessControlTraceFlag
		/// </summary>
		public ConsensusNodeAccessControlTraceFlag() { }
	}

	/// <summary>
	/// CUBE Consensus Synchronization
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusNodeTraceFlag" />
	public class BRIVOTECConsensusSynchronizationTraceFlag : ConsensusNodeTraceFlag {
		/// <summary>
		/// Initializes a BRIVOTECConsensusSynchronizationTraceFlag
		/// </summary>
		public BRIVOTECConsensusSynchronizationTraceFlag() { }
	}

	/// <summary>
	/// CUBE Consensus tasks
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusNodeTraceFlag" />
    public class BRIVOTECConsensusTasksTraceFlag : ConsensusNodeTraceFlag {
		/// <summary>
		/// Initializes a BRIVOTECConsensusTasksTraceFlag
		/// </summary>
		public BRIVOTECConsensusTasksTraceFlag() { }
	}

	/// <summary>
	/// CUBE Consensus Urn
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusNodeTraceFlag" />
	public class BRIVOTECConsensusUrnTraceFlag : ConsensusNodeTraceFlag {
		/// <summary>
		/// Initializes a BRIVOTECConsensusUrnTraceFlag
		/// </summary>
		public BRIVOTECConsensusUrnTraceFlag() { }
	}
}
