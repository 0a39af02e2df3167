/*
 * Picks the largest set of active contingent nodes whose certificates all trust each other.
 * GetConsensusNodes keeps the active nodes and checks every pair against the certificate store.
 * Each trusted pair is marked in a symmetric adjacency matrix. The first clique from
 * BronKerbosch.GetCliques is then mapped back from matrix indices to nodes. Trace and Warning
 * write log entries headed by ToString, which is the type name plus Tag. Verbose is fixed to
 * false, so the traces never submit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Consensus
{
    using Common;

    using BRIVOTEC.Consensus.Abstract;
    using BRIVOTEC.Consensus.Data;
    using BRIVOTEC.Security.Abstract;
    using BRIVOTEC.Security.Data;

    /// <summary>
    /// Holds the contingent monitor and certificate store given at construction; each call to
    /// GetConsensusNodes reads their current state afresh.
    /// </summary>
    internal class ContingentMembershipAnalysis
    {
        public ContingentMembershipAnalysis(
            IContingentMonitor contingent,
            ICertificateStore certificates)
        {
            this.Contingent = contingent;
            this.Certificates = certificates;
        }

        public IContingentMonitor Contingent { get; }
        public ICertificateStore Certificates { get; }

        // debug
        public  string Tag;
        /// <summary>
        /// Always false, so every Trace call is skipped. Its interpolated message and
        /// matrix.ToDebugString are still evaluated before the call.
        /// </summary>
        protected bool Verbose { get => false; }
        /// <summary>
        /// Used as the first header argument in log lines, left-aligned and padded to 30 characters
        /// by {0,-30}.
        /// </summary>
        public override string ToString() => this.GetType().Name + "(" + this.Tag + ")";
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition) Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        protected void Warning(bool condition, string? message, params object?[] data)
        {
            if (condition) Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// Returns the nodes from the maximum contingent clique.
        /// </summary>
        public IContingentNodeMonitor[] GetConsensusNodes()
        {
            IContingentNodeMonitor[] anodes = this.Contingent.Nodes.Where(c => c.IsActive).ToArray();

            // With zero or one active node there is no pair to test, so the filtered array is
            // returned unchanged.
            if (anodes.Length < 2) return anodes;

            int i, j, n;
            IContingentNodeMonitor[] nodes;
            HashSet<int> vertices = null;

            n = anodes.Length;
            
            // Rows and columns are positions in anodes, not in Contingent.Nodes; a value of 1
            // means the two nodes trust each other.
            SparseMatrix<int> matrix = new SparseMatrix<int>(n, n);
            Trace(Verbose, $"M4749-02: contingent analysis with {n} node(s) ...");
            for (i = 0; i < n; i++)
            { 
                // Starting j at i+1 tests each unordered pair once and then sets both cells. For n
                // = 3 the pairs checked are (0,1), (0,2) and (1,2).
                for (j = (i + 1); j < n; j++)
                {
                    if (i == j) continue;
                    if (this.Certificates.AreMutuallyTrusting(anodes[i].Subject!, anodes[j].Subject!))
                    {
                        Trace(Verbose, $"M4749-02: trust ({i}, {j})");
                        matrix.Set(i, j, 1);
                        matrix.Set(j, i, 1);
                    }
                }
            }
            Trace(Verbose, $"M4749-02: contingent analysis undirected adjacency matrix:", matrix.ToDebugString());

            // This relies on cliques arriving largest first; the first of any cliques tied in
            // size is kept, and the loop stops at the next one. For example, of cliques {0,1,2}
            // and {1,2,3}, {0,1,2} is kept.
            foreach (HashSet<int> verts in BronKerbosch.GetCliques(matrix))
            { 
                if (vertices == null)
                { 
                    vertices = verts;
                    continue;
                }
                // Every branch after the first clique ends the loop, so only the first clique
                // yielded is used, whatever the size of later ones.
                if (verts.Count == vertices.Count)
                { 
                    break;
                }
                if (verts.Count > 1) break;
                break;
            }

            // Vertex numbers are indices into anodes, so they map straight back to the node
            // monitors.
            nodes = vertices.Select(e=>anodes[e]).ToArray();

            Trace(Verbose, $"M4749-02: contingent clique found: {nodes.Select(e=>e.Subject).ToSeparatorList()}");

            return nodes;

        }

    }
}
