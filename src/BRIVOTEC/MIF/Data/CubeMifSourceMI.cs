/*
 * Describes a remote CUBE service used as an MI source; SourceEntry builds it from the first
 * MIEnumerator record in the source's status reply.
 */
using BRIVOTEC.MIF.Abstract;
using Common;
using MIF;
using MIF.Data;
using MIF.Data.Attributes;
using System.Xml.Serialization;

namespace BRIVOTEC.MIF.Data
{
    /// <summary>
    /// Represents an alias to a CUBE service as a source.
    /// </summary>
    public class CubeMifSourceMI
    {
        [ColumnDescriptor("segment-name", true, null, false, false, "5cm")]
        public string? HostName;

        [ColumnDescriptor(null, true, null, false, false, "3cm")]
        public string? ServiceAddress;

        [MIColumnHidden]
        public string? ManagementDomainID;

        public string? OSVersion;

        /// <summary>
        /// Set true only when a status reply contained an MIEnumerator record.
        /// </summary>
        [MIColumnHidden]
        public bool IsConnected;
    }
}
