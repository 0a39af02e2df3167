namespace BRIVOTEC.Diagnostics {
	/// <summary>
	/// Consensus Client
	/// </summary>
	public class ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus Client trace flag class.
		/// </summary>
		public ConsensusClientTraceFlag() { }
	}

	/// <summary>
	/// Consensus Client I/O communication
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ConsensusClientIOTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus Client I/O trace flag class.
		/// </summary>
		public ConsensusClientIOTraceFlag() { }
	}

	/// <summary>
	/// Consensus Client state
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ConsensusClientStateTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus Client state trace flag class.
		/// </summary>
		public ConsensusClientStateTraceFlag() { }
	}

	/// <summary>
	/// Consensus Client events
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ConsensusClientEventsTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus Client events trace flag class.
		/// </summary>
		public ConsensusClientEventsTraceFlag() { }
	}

	/// <summary>
	/// Consensus operation warnings
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ConsensusOperationWarningsTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus operation warnings trace flag class.
		/// </summary>
		public ConsensusOperationWarningsTraceFlag() { }
	}

	/// <summary>
	/// Consensus operation verbose
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ConsensusOperationVerboseTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus operation verbose trace flag class.
		/// </summary>
		public ConsensusOperationVerboseTraceFlag() { }
	}

	/// <summary>
	/// Consensus operation state
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ConsensusOperationStateTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus operation state trace flag class.
		/// </summary>
		public ConsensusOperationStateTraceFlag() { }
	}

	/// <summary>
	/// Consensus operation calls
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ConsensusOperationCallTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus operation calls trace flag class.
		/// </summary>
		public ConsensusOperationCallTraceFlag() { }
	}

	/// <summary>
	/// Consensus operation I/O communication
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ConsensusOperationIOTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Consensus operation I/O trace flag class.
		/// </summary>
		public ConsensusOperationIOTraceFlag() { }
	}

	/// <summary>
	/// Contingent PUT methods
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ContingentPUTOperationTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Contingent PUT methods trace flag class.
		/// </summary>
		public ContingentPUTOperationTraceFlag() { }
	}

	/// <summary>
	/// Contingent GET methods
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ContingentGETOperationTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Contingent GET methods trace flag class.
		/// </summary>
		public ContingentGETOperationTraceFlag() { }
	}

	/// <summary>
	/// Contingent HEAD methods
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ContingentHEADOperationTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Contingent HEAD methods trace flag class.
		/// </summary>
		public ContingentHEADOperationTraceFlag() { }
	}

	/// <summary>
	/// Contingent RETAIN methods
	/// </summary>
	/// <seealso cref="BRIVOTEC.Diagnostics.ConsensusClientTraceFlag" />
	public class ContingentRETAINOperationTraceFlag : ConsensusClientTraceFlag {
		/// <summary>
		/// Initializes a new instance of the Contingent RETAIN methods trace flag class.
		/// </summary>
		public ContingentRETAINOperationTraceFlag() { }
	}
}
