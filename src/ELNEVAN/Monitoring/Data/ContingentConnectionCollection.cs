/*
 * Record source for connection-listing rows; GetRecords returns the Connections list as it stands.
 */
using QUASADEX.Commands;
using Common;
using System.Collections.Generic;

namespace ELNEVAN.Monitoring.Data
{
    public class ContingentConnectionCollection : RecordSource<ContingentConnectionResult>
    {
        /// <summary>
        /// Stays null until ConnectionListingOperation fills it.
        /// </summary>
        public List<ContingentConnectionResult>? Connections;

        public override IEnumerable<object> GetRecords() => Connections;

    }

    public class ContingentConnectionResult
    {
        [ColumnDescriptor(CanRead = true, DefaultWidth = "400px")]
        public string? EndPoint;

        /// <summary>
        /// Shown under the column mapping name StorageKey.
        /// </summary>
        [ColumnDescriptor(MappingName = "StorageKey", CanRead = true, DefaultWidth = "100px")]
        public string? RemoteSAddress;
    }
}
