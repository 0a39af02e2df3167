using System.Collections.Generic;

namespace QUASADEX.Commands.Database
{
    /// <summary>
    /// Layout of a record set: its header, data set name and columns.
    /// </summary>
    public class RecordSetDescriptor
    {
        public string Header;
        public string DataSetName;
        public List<ColumnDescriptor> Columns;
    }

    /// <summary>
    /// One column of a record set.
    /// </summary>
    public class ColumnDescriptor
    {
        public string Name;
        public string Label;
        public string CellTemplate;
        public string Width;
        public bool IsVisibleByDefault;
        public bool IsSortable;
    }
}
