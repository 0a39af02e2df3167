/*
 * One row of the viewer's contingent list. ViewerOperation.ConvertToStatusResult fills the name,
 * simulator flag, display name and actions.
 */
using QUASADEX.Commands;
using Common;
using Newtonsoft.Json;

namespace ELNEVAN.Monitoring.Data
{
    public class ContingentStatusResult
    {
        [ColumnDescriptor("ActionsMenu", true, Label = "{CV.R.ActionsColumn.Label}", Width = "20px")]
        public string? Actions;

        [ColumnDescriptor("ContingentLink", true, Width = "300px")]
        public string? ContingentName;

        /// <summary>
        /// Unlike the other fields, this one has no ColumnDescriptor.
        /// </summary>
        public string? DisplayName;

        [ColumnDescriptor(null)]
        public bool IsSimulator;

        [ColumnDescriptor(null)]
        public bool IsRunning;

        [ColumnDescriptor(null)]
        public bool IsConnected;
    }
}
