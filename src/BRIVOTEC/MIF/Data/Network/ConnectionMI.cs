/*
 * Row type for a network adapter's Connections collection; NetworkAdapterMIAccessor fills
 * addresses, endpoints, direction, connection state and error from each connector.
 */
using Common;
using MIF;
using MIF.Data;
using MIF.Data.Attributes;
using System;

namespace BRIVOTEC.MIF.Data.Network
{
    /// <summary>
    /// Represents an element in network connections collection.
    /// </summary>
    public class ConnectionMI
    {
        public string? LocalAddress;

        public string? LocalEP;

        public string? RemoteAddress;

        public string? RemoteEP;

        public bool Inbound;

        public bool Connected;

        [ColumnDescriptor(wtype: "error-message")]
        public string? Error;

        /// <summary>
        /// NetworkAdapterMIAccessor does not set the timestamp and byte-count columns, so rows
        /// built there keep their default values.
        /// </summary>
        [ColumnDescriptor("date-time", true)]
        public DateTime LastConnected;

        [ColumnDescriptor("date-time")]
        public DateTime LastClosed;

        [ColumnDescriptor("byte-count")]
        public long BytesReceived;

        [ColumnDescriptor("byte-count")]
        public long BytesSent;
    }
}
