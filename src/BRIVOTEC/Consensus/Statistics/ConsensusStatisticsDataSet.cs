using System.Data;

namespace BRIVOTEC.Consensus.Statistics
{
    /// <summary>
    /// Three tables: one row per node, one row per affinity slot with a column per node, and a
    /// single summary row.
    /// </summary>
    public class ConsensusStatisticsDataSet : DataSet
    {
        /// <summary>
        /// Gets the distribution data table of the current dataset.
        /// </summary>
        public DistributionTable Distribution { get; }
               
        /// <summary>
        /// Gets the node data table of the current dataset.
        /// </summary>
        public NodeTable Nodes { get; }

        /// <summary>
        /// Gets the summary data table of the current dataset.
        /// </summary>
        public SummaryTable Summary { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="ConsensusStatisticsDataSet"/> class.
        /// </summary>
        public ConsensusStatisticsDataSet() : base("ConsensusStatistics")
        {
            Tables.Add(Nodes = new NodeTable());
            Tables.Add(Distribution = new DistributionTable());
            Tables.Add(Summary = new SummaryTable());
        }

        public class NodeTable : DataTable
        {
            public DataColumn ID { get; }
            public DataColumn Address { get; }

            public NodeTable() : base("Node")
            {
                ID = Columns.Add("ID", typeof(int));
                Address = Columns.Add("Address", typeof(string));

                Columns.Add("AffinityAverage", typeof(double));
                Columns.Add("NumberOfKeys", typeof(int));
                Columns.Add("NetworkName", typeof(string));
                Columns.Add("KeyIdentifier", typeof(string));

                // IDs are assigned 1..n by the converter and name the per-node columns "N1".."Nn"
                // in the distribution table.
                PrimaryKey = new DataColumn[] { ID };
            }
        }

        public class DistributionTable : DataTable
        {
            public DataColumn Slot { get; }

            public DistributionTable() : base("Distribution")
            {
                Slot = Columns.Add("Slot", typeof(double));
                // Slot is the primary key so the converter can Find an existing row by affinity
                // value when merging nodes.
                PrimaryKey = new DataColumn[] { Slot };
            }
        }

        public class SummaryTable : DataTable
        {
            public SummaryTable() : base("Summary")
            {
                Columns.Add("NumberOfNodes", typeof(int));
                Columns.Add("AffinityAverage", typeof(double));
                Columns.Add("FirstSlot", typeof(double));
                Columns.Add("LastSlot", typeof(double));
                // Columns here are read by name and cast by FlowerBuilder, so their types must
                // match those casts.
                Columns.Add("IntervalQuotient", typeof(int));
            }
        }
    }
}
