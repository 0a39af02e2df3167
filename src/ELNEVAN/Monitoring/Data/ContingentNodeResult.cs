/*
 * Row type for the viewer's node table. Each public field is one column. Its ColumnDescriptor
 * gives a name or null as the first argument and a boolean flag, plus an optional label and width.
 * Labels written in braces are passed to the attribute as given. Fields marked only with
 * ColumnDescriptor(null) carry data without the flag.
 */
using QUASADEX.Commands;
using Common;

namespace ELNEVAN.Monitoring.Data
{
    public class ContingentNodeResult
    {
        [ColumnDescriptor("ActionsMenu", true, Label = "{CV.R.ActionsColumn.Label}", Width = "20px")]
        public string? Actions;

        [ColumnDescriptor(null)]
        public string? SAddress;

        [ColumnDescriptor("NetworkAddress", true)]
        public string? SAddress8;

        [ColumnDescriptor("NetworkName", true)]
        public string? NetworkName;

        [ColumnDescriptor("KeyIdentifier", true)]
        public string? KeyIdentifier;

        [ColumnDescriptor(null)]
        public bool IsConsensusNode;

        [ColumnDescriptor(null, true, Label = "{CV.R.Column.NumberOfKeys}")]
        public long NumberOfKeys;

        [ColumnDescriptor(null, true, Label = "{CV.R.Column.NumberOfNodes}")]
        public int NumberOfNodes;

        [ColumnDescriptor(null)]
        public string? UPN;

        [ColumnDescriptor("StorageKey", true)]
        public string? StorageKey;

        [ColumnDescriptor(null, true)]
        public decimal BSUsed;

        [ColumnDescriptor(null, true)]
        public long ActiveQuota;
    }
}
