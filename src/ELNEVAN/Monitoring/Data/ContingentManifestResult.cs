/*
 * Row shape for the contingent overview; Actions holds menu text, shown in the ActionsMenu column.
 */
using Common;

namespace ELNEVAN.Monitoring.Data
{
    public class ContingentManifestResult
    {
        public string? ContingentName;

        [ColumnDescriptor(MappingName = "ActionsMenu", CanRead = true, DefaultWidth = "20px", Label = "{CV.R.ActionsColumn.Label}")]
        public string? Actions;

        public string? DisplayName;
    }
}
