/*
 * Plan root that lists table iterations in the order they are added, and it has no previous step.
 * AddScan picks the kind of iteration from the pivot and keeps a running estimate of rows as a
 * product. QueryScan finds the iteration for an alias. AllocateVariables gives outer iterations an
 * INT counter variable. The debug text shows one aligned line per iteration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using Common.Tokenization;
using SQL2DB.Diagnostics;
using SQL2DB.Factory;
using SQL2DB.Language;
using SQL2DB.Language.Queries.Conditions;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.QueryPlanning.Plans
{
    internal class NestedIteration
        : Plan
    {
        /// <summary>
        /// These public fields are not set or read anywhere in this class.
        /// </summary>
        public AllCondition BeforeCondition;
        public AllCondition RemainingConditions;

        public IEnumerable<Iteration> Entries => _entries;

        public override Plan PreviousStep => null;

        public override string ToDebugString()
        {
            TokenWriter tokenwriter = new TokenWriter();
            tokenwriter.WriteLine("NESTED ITERATION");
            tokenwriter.Indent();
            foreach (Iteration iteration in _entries)
            {
                IPivot pivot = iteration.Pivot;
                ITableAlias tablealias = iteration.Table;
                // Without a pivot this shows the table and its primary key; with one it shows the
                // index name, plus the direction when it is not Forward.
                string table = (tablealias.Table?.ToString()) + "." + ((pivot == null) ? tablealias.Table.PrimaryKey.Name.SQLIDQuote() : (iteration.Pivot.Index.Name.SQLIDQuote() + ((pivot.Direction != CursorDirection.Forward) ? (" " + pivot.Direction) : "")));
                StringBuilder sb = new StringBuilder();
                // Fixed field widths line the iteration lines up in columns.
                sb.AppendFormat(" {0,-7}", tablealias.Name.SQLIDQuote());
                sb.AppendFormat(" {0}", tablealias.Action);
                sb.AppendFormat(" {0,-20}", iteration.GetType().Name);
                sb.AppendFormat(" {0,-30}", table);
                tokenwriter.Write(sb.ToString());
                if (tablealias.IsKeyUpdate)
                {
                    tokenwriter.Write(" KEY-UPDATE");
                }
                if (tablealias.RequireSpooler)
                {
                    tokenwriter.Write(" SPOOLER");
                }
                if (iteration.IsQuantified)
                {
                    tokenwriter.Write(" QUANTIFIED");
                }
                if (pivot != null)
                {
                    tokenwriter.Write(" VALUES (" + iteration.Pivot.Values.ToSeparatorList(", ") + ")");
                }
                object origin = tablealias.Origin;
                if (origin != null)
                {
                    tokenwriter.Write(" (from [" + origin + "])");
                }
                tokenwriter.WriteLine();
            }
            tokenwriter.UnIndent();
            return tokenwriter.Text;
        }

        /// <summary>
        /// A full scan and a range scan multiply the running estimate by the table's
        /// EstimatedRowCount; a unique key lookup leaves it as it is. Full scans of 100 and then 50
        /// rows give 5000, and a following unique lookup also records 5000.
        /// </summary>
        public Iteration AddScan(ITableAlias table, IPivot pivot = null)
        {
            Iteration iteration;
            if (pivot == null)
            {
                iteration = new FullScan();
                _estimatedrowcount *= table.EstimatedRowCount;
            }
            else if (pivot.IsUnique)
            {
                iteration = new IndexKeyLookup();
            }
            else
            {
                iteration = new IndexRangeScan();
                _estimatedrowcount *= table.EstimatedRowCount;
            }
            iteration.Table = table;
            iteration.Pivot = pivot;
            // Each iteration stores the estimate as it stands when it is added, so the order of
            // AddScan calls changes these values.
            iteration.EstimatedRowCount = _estimatedrowcount;
            _entries.Add(iteration);
            return iteration;
        }

        public Iteration QueryScan(ITableAlias table)
        {
            // This returns the first iteration for that alias, or null when there is none;
            // interface == compares references.
            return _entries.Where(e => e.Table == table).FirstOrDefault();
        }

        private readonly List<Iteration> _entries = new List<Iteration>();
        /// <summary>
        /// The estimate starts at 1.0 so that the first multiplication yields that table's row
        /// count.
        /// </summary>
        private double _estimatedrowcount = 1.0;

        public override void AllocateVariables(StatementContext context)
        {
            // The base class allocates first, then each outer iteration gets its own INT counter.
            base.AllocateVariables(context);
            foreach (Iteration iteration in Entries)
            {
                if (iteration.IsOuter)
                {
                    iteration.CounterVariable = context.AllocateVariable(DataTypeFactory.Create(DataTypeIdentifier.INT));
                }
            }
        }
    }
}
