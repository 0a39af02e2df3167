/*
 * Enumerates the maximal cliques of an undirected graph held as an adjacency matrix, where a
 * nonzero entry in row v, column i links v and i. GetCliques seeds the recursive search with every
 * vertex as a candidate. GetCliqueRelaxed consumes that lazy sequence and merges the largest
 * cliques it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace BRIVOTEC.Consensus
{
    /// <summary>
    /// https://en.wikipedia.org/wiki/Bron%E2%80%93Kerbosch_algorithm
    /// </summary>
    public class BronKerbosch
    {
        public static IEnumerable<HashSet<int>> GetCliques(SparseMatrix<int> graph)
        {
            var r = new NodeSet();
            // Vertices are numbered 0 to RowCount-1; with zero rows the search yields a single
            // empty clique.
            var p = new NodeSet(Enumerable.Range(0, graph.RowCount));
            var x = new NodeSet();
            return GetCliquesRecurse(graph, r, p, x);
        }

        public static HashSet<int> GetCliqueRelaxed(SparseMatrix<int> graph)
        {
            HashSet<int> result = null;
            var cliques = GetCliques(graph);
            // Sorting by size forces the whole enumeration. The first clique is the largest, and
            // each following clique of equal size is merged into it, so cliques {0,1,2}, {2,3,4}
            // and {5,6} give {0,1,2,3,4}, which need not itself be a clique.
            foreach (var clique in cliques.OrderByDescending(c => c.Count))
            {
                if (result == null)
                {
                    result = clique;
                    continue;
                }

                if (clique.Count != result.Count)
                {
                    break;
                }

                result = new HashSet<int>(result.Union(clique));
            }

            return result;
        }

        private class NodeSet : HashSet<int>
        {
            public NodeSet()
            {
            }

            public NodeSet(IEnumerable<int> other)
              : base(other)
            {
            }
        }

        private static IEnumerable<HashSet<int>> GetCliquesRecurse(SparseMatrix<int> graph, IEnumerable<int> r, HashSet<int> p, HashSet<int> x)
        {
            // R is reported only when nothing can extend it (P empty) and no earlier branch
            // already covered it (X empty), which makes it maximal.
            if (!p.Any() && !x.Any())
            {
                yield return new NodeSet(r);
            }

            // Iterates over a copy because p shrinks inside the loop.
            foreach (var v in new NodeSet(p))
            {
                var innerCliques = GetCliquesRecurse(graph, r.Concat(new[] { v }), new NodeSet(p.Intersect(GetDirectNeighbours(graph, v))), new NodeSet(x.Intersect(GetDirectNeighbours(graph, v))));
                foreach (var clique in innerCliques)
                {
                    yield return clique;
                }

                // Moving v from P to X after its branch keeps later branches from reporting
                // cliques that contain v again.
                p.Remove(v);
                x.Add(v);
            }
        }

        private static IEnumerable<int> GetDirectNeighbours(SparseMatrix<int> graph, int v)
        {
            int count = graph.RowCount;

            for (int i = 0; i < count; ++i)
            {
                // Self-loops are skipped, and only row v is read to find neighbours.
                if (v != i && graph.Get(v, i) != 0)
                {
                    yield return i;
                }
            }
        }
    }
}
