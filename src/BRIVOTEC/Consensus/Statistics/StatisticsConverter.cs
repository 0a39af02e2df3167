using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using BRIVOTEC.Consensus.Data;

using Common;

namespace BRIVOTEC.Consensus.Statistics
{
    /// <summary>
    /// Provides a mechanism to translate statistical data from nodes to  useful representations.
    /// Statistics Summary can be merged into a ConsensusStatisticsDataSet.
    /// 
    /// A ConsensusStatisticsDataSet can be converted into a flower via the FlowerBuilder class.
    /// </summary>
    public static class StatisticsConverter
    {
        /// <summary>
        /// Merges a set of statistics summaries to a ConsensusStatisticsDataSet (also a summary, but with joined data).
        /// </summary>
        /// <param name="argument"></param>
        /// <returns></returns>
        public static ConsensusStatisticsDataSet MergeConsensusStatistics(IEnumerable<StatisticsSummary> argument)
        {
            // Nodes are ordered by address so IDs and column names are stable for the same input
            // set.
            var result = new ConsensusStatisticsDataSet();
            double avg = 0d;

            // order by address
            var list = argument
                .OrderBy(a => a.Address.ToBase32())
                .ToArray()
                ;

            int count = list.Length;

            // fill up the node table
            var nodes = result.Nodes;

            int i = 0;
            foreach (var summary in list)
            {
                var row = nodes.NewRow();

                row[nodes.ID] = ++i;
                // Only the first 8 characters are kept, so addresses shorter than that throw.
                row[nodes.Address] = summary.Address.ToBase32().Substring(0, 8);

                row["AffinityAverage"] = summary.AffinityAverage;
                row["NumberOfKeys"] = summary.TotalNumberOfKeys;

                row["NetworkName"] = summary.NetworkName;
                row["KeyIdentifier"] = summary.KeyIdentifier;

                avg += summary.AffinityAverage;

                nodes.Rows.Add(row);
            }

            // An empty input gives 0/0, so the average is NaN.
            avg /= count;


            int interval = 0;
            // With no buckets at all these extremes are stored unchanged in the summary row.
            double firstSlot = double.MaxValue;
            double lastSlot = double.MinValue;

            // fill up the distribution table
            var dt = result.Distribution;

            i = 0;
            foreach (var summary in list)
            {
                i++;

                // create a new column in the data table
                string name = "N" + i.ToString();
                // Column index follows the node row ID, so "N" + ID in FlowerBuilder addresses the
                // same node.
                var column = dt.Columns.Add(name, typeof(int));

                // The largest interval among nodes is kept for the bar widths in the chart.
                if (interval < summary.IntervalQuotient)
                {
                    interval = summary.IntervalQuotient;
                }

                foreach (var bucket in summary.Buckets)
                {
                    // look for a row to update
                    double slot = bucket.Affinity;
                    if (slot < firstSlot)
                    {
                        firstSlot = slot;
                    }

                    if (lastSlot < slot)
                    {
                        lastSlot = slot;
                    }

                    // Buckets with the same affinity from different nodes share one row, each node
                    // writing its own column.
                    var row = dt.Rows.Find(slot);
                    if (row == null)
                    {
                        // create a new one
                        row = dt.NewRow();
                        row[dt.Slot] = slot;
                        row[column] = bucket.NumberOfKeys;

                        dt.Rows.Add(row);
                    }
                    else
                    {
                        // update this row
                        row[column] = bucket.NumberOfKeys;
                    }
                }
            }
            // Clears the row states so the dataset carries only the merged values and no pending
            // changes.
            dt.AcceptChanges();

            // summary row
            var row1 = result.Summary.NewRow();
            row1["NumberOfNodes"] = count;
            row1["AffinityAverage"] = avg;
            row1["FirstSlot"] = firstSlot;
            row1["LastSlot"] = lastSlot;
            row1["IntervalQuotient"] = interval;

            result.Summary.Rows.Add(row1);

            return result;
        }

        public static void ConvertConsensusStatisticsToFlower(Stream destination, DataSet dset)
        {
            var builder = new FlowerBuilder()
            {
                Source = dset,
            };

            builder.GenerateSvg(destination);
        }
    }
}
