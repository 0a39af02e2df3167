namespace BRIVOTEC.Diagnostics {
	/// <summary>
	/// Consensus Client state
	/// </summary>
	public class ConsensusStateTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus Client state trace flag class.
		/// </summary>
		public ConsensusStateTraceFlag() { }
	}

	/// <summary>
	/// Consensus Winner state
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusStateTraceFlag" />
	public class ConsensusWinnerTraceFlag : ConsensusStateTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus Winner state trace flag class.
		/// </summary>
		public ConsensusWinnerTraceFlag() { }
	}

	/// <summary>
	/// Consensus Mastering state
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusStateTraceFlag" />
	public class ConsensusMasteringTraceFlag : ConsensusStateTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus Mastering state trace flag class.
		/// </summary>
		public ConsensusMasteringTraceFlag() { }
	}

	/// <summary>
	/// Consensus DS state
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusStateTraceFlag" />
	public class ConsensusDSTraceFlag : ConsensusStateTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus DS state trace flag class.
		/// </summary>
		public ConsensusDSTraceFlag() { }
	}

	/// <summary>
	/// Consensus Client Replication
	/// </summary>
	public class ConsensusReplicationTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus Client trace flag replication class.
		/// </summary>
		public ConsensusReplicationTraceFlag() { }
	}

	/// <summary>
	/// Consensus Replication state
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusReplicationTraceFlag" />
	public class ConsensusReplicationStateTraceFlag : ConsensusReplicationTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus Replication state trace flag class.
		/// </summary>
		public ConsensusReplicationStateTraceFlag() { }
	}

}
