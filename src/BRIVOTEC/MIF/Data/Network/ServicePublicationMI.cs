/*
 * Row type for the ServicePublication collection: one binding of one service endpoint, with the
 * name it was published under.
 */
using Common;
using MIF;
using MIF.Data;
using MIF.Data.Attributes;
using System;
using System.Xml.Serialization;

namespace BRIVOTEC.MIF.Data.Network
{
    [Serializable]
    public class ServicePublicationMI
    {
        // Fields
        public string? Name;

        public string? ServiceAddress;

        public string? AdapterAddress;

        /// <summary>
        /// Copied from the endpoint descriptor's expiration time.
        /// </summary>
        [ColumnDescriptor("date-time")]
        public DateTime Expires;

        public string? Origin;
    }
}
