/*
 * Picks the contingent nodes that can take part in consensus. Nodes with a known subject are
 * paired up, and each pair whose certificates trust each other becomes an edge of an undirected
 * graph. A clique of that graph is returned as the node set. Tag only labels log output through
 * ToString.
 */
namespace BRIVOTEC.Contingent {
	using System.Linq;

	using Common;
	using BRIVOTEC.Consensus;
	using BRIVOTEC.Security;

	internal class ContingentMembershipAnalysis {
		public IContingentMonitor Contingent {
			get;
		}
		public BRIVOTEC.Security.ICertificateStore Certificates {
			get;
		}
		public string Tag;
		public ContingentMembershipAnalysis(IContingentMonitor contingent, Security.ICertificateStore certificates) {
			Contingent = contingent;
			Certificates = certificates;
		}
		protected bool Verbose {
			get {
				return ClassTrace.IsTraceEnabled(typeof(ContingentMembershipAnalysis));
			}
		}

		public override string ToString() {
			return "CCMA(" +Tag + ")";
		}

		/// <summary>
		/// Both helpers log only when condition is true, and they prefix the message with this
		/// object's ToString padded to 30 characters.
		/// </summary>
		protected void Trace(bool condition, string message, params object[] data) {
			if (condition) Log.CreateDebug().WithHeader("[{0,-30}] {1}", new object[] { this, message }).WithData(data).Submit();
		}
		protected void Warning(bool condition, string message, params object[] data) {
			if (condition) Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", new object[] { this, message }).WithData(data).Submit();
		}
		// SCC BOOK 3924/NodeSignedRoster.htm#SCN_Unj_r0
		public IContingentNodeMonitor[] GetConsensusNodes()
		{
            IContingentNodeMonitor[] result;
			// 1. The contingent monitor has been operational long enough to be aware of all nodes of a contingent. 
			var nodes = Contingent.Nodes.Where(e => e.Address.HasSubject).ToArray();
			// Fewer than two eligible nodes gives an empty array, not a single node.
			if (nodes.Length < 2) {
				// but consensus requires at least two nodes ...
				Trace(Verbose, "M5209-11: contingent analysis found only one node, skip.");
                result = new IContingentNodeMonitor[0];
            }
			else {
				int n = nodes.Length, i, j;
				var adjacency = new SparseMatrix<int>(n, n);
				Trace(Verbose, "M4749-02: contingent analysis with " + n.ToString() + " node(s) ...");
				// Only pairs with i less than j are tested, and both cells are set, so trust is
				// checked once per pair and the matrix stays symmetric; with A–B and B–C trusting
				// but not A–C, the cells are (0,1), (1,0), (1,2) and (2,1), and the cliques are
				// {A,B} and {B,C}.
				for (i = 0; i < n; i++) for (j = i+1; j < n; j++) {
						if (i != j && Certificates.AreMutuallyTrusting(nodes[i].Subject, nodes[j].Subject)) {
							adjacency.Set(i, j, 1);
							adjacency.Set(j, i, 1);
						}
				}
				Trace(Verbose, "M4749-02: contingent analysis undirected adjacency matrix:", adjacency.ToDebugString());
				// 2. The contingent monitor has determined a largest subset of nodes of a contingent 
				// that are pair-wise mutually trusting E_3924_12.html##DLG-MTT_SepTm_2
				var clique = BronKerbosch.GetCliques(adjacency).FirstOrDefault();
				if (clique != null) {
                    result = clique.Select(e => nodes[e]).ToArray();
				}
				else {
					Trace(Verbose, "M5235-01: contingent analysis no clique, skip.");
                    result = new IContingentNodeMonitor[0];
				}
				Trace(Verbose, "M4749-02: contingent clique with " + result.Length.ToString() + " nodes found: (" + result.Select(e => e.Address.NetworkName).ToSeparatorList() + ")");
			}
			return result;
		}

	}
}
