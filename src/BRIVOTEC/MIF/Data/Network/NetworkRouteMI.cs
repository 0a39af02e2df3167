/*
 * Row type for an adapter's Routes collection, one row for each logical destination.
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
    public class NetworkRouteMI
    {
        public string? Address;

        /// <summary>
        /// -1 when the destination has no best route, otherwise the route's own metric.
        /// </summary>
        public int Metric;

        public string? Via;

        public bool IsExpired;

        public bool IsLocal;

        public string? Service;

        [ColumnDescriptor("date-time")]
        public DateTime LastModified;

        [ColumnDescriptor("date-time")]
        public DateTime Expires;

        public string? NetworkName;

        public string? ViaName;
    }
}
