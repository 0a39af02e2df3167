/*
 * Writes frame elements as binary on top of BinaryWriter, mirroring NetworkFrameReader field for
 * field. WriteControlElement picks an element's encoding from its runtime type and prefixes it
 * with a 16-bit identifier. Elements with optional parts first write a flags byte computed from
 * which parts hold non-default values, then only those parts. 16-bit casts narrow counts and
 * metrics, and the stream is closed on disposal only when leaveOpen is false.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Routing;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Network.Physical.Serialization
{
    public class NetworkFrameWriter : BinaryWriter
    {
        /// <summary>
        /// Kept because the Dispose override needs it after construction.
        /// </summary>
        readonly bool _leaveopen;
        public NetworkFrameWriter(Stream output, Encoding encoding, bool leaveOpen)
            : base(output, encoding, leaveOpen) 
        { 
            _leaveopen = leaveOpen; 
        }
        
        public NetworkFrameWriter(System.IO.Stream output, bool leaveOpen = false)
            : base(output, Encoding.UTF8, leaveOpen) 
        { 
            _leaveopen = leaveOpen; 
        }

        /// <summary>
        /// When leaveOpen is true, the base Dispose is not called at all, so the underlying stream
        /// stays open for the caller.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            //conditionally close the stream
            if (!_leaveopen) base.Dispose(disposing);
        }

        public void WriteCEI(ControlElementIdentifier value)
        {
            Write((UInt16)value);
        }

        /// <summary>
        /// Unspecified falls back to Binary. NameAndKey checks for both a key and a network name
        /// before writing any byte, so a rejected address leaves nothing partial in the stream.
        /// </summary>
        public void WriteAddress(NetworkAddress value, NetworkAddressFormat format = NetworkAddressFormat.Unspecified)
        {
            if (format == NetworkAddressFormat.Unspecified) format = NetworkAddressFormat.Binary;
            switch (format)
            {
                case NetworkAddressFormat.Binary:
                    {
                        Write((byte)format);
                        WriteBuffer(value.BAddress);
                        break;
                    }
                case NetworkAddressFormat.NameAndKey:
                    {
                        var key = value.PublicKey;
                        var net = value.NetworkName;
                        if (key == null || net == null) 
                            throw new ArgumentException("E5249-12: network address missing key.");
                        Write((byte)format);
                        Write((byte)key.Format);
                        WriteBuffer(key.Encoded);
                        Write(net);
                        break;
                    }
                default:
                    throw new NotSupportedException($"R5249-06: address format {format} was not supported.");
            }
        }

        /// <summary>
        /// Count() and the foreach each walk the sequence, so it must yield the same addresses both
        /// times. The count goes through WriteRecordCount's 16-bit cast.
        /// </summary>
        public void WriteAddressList(IEnumerable<NetworkAddress> value)
        {
            WriteRecordCount(value.Count());
            foreach (var address in value)
                WriteAddress(address);
        }

        /// <summary>
        /// The length prefix is the length argument, not buffer.Length, so only the given slice is
        /// framed.
        /// </summary>
        public void WriteBuffer(byte[] buffer, int offset, int length)
        {
            Write7BitEncodedInt(length);
            Write(buffer, offset, length);
        }

        public void WriteBuffer(byte[] buffer)
        {
            WriteBuffer(buffer, 0, buffer.Length);
        }

        public void WriteBitmap(FrameBitmap bitmap)
        {
            Write((UInt16)bitmap);
        }

        public void Write(MessageType messagetype)
        {
            Write(messagetype.TypeID);
        }

        public void WriteMetric(int metric)
        {
            // Only metrics from 0 to 65535 round-trip; the cast keeps the low 16 bits, so 65537
            // becomes 1.
            Write((UInt16)metric);
        }

        public void WriteRecordCount(int count)
        {
            // The same 16-bit cast applies here: a count of 65536 is written as 0, and the reader
            // then expects no records.
            Write((UInt16)count);
        }

        public void WriteTimestamp(DateTime ts)
        {
            // Only the ticks are written, not the DateTimeKind; the reader marks every timestamp
            // as Utc.
            Write(ts.Ticks);
        }

        public void WriteStringList(IEnumerable<String> arguments)
        {
            // ToArray makes a single pass, so the count and the strings come from the same
            // snapshot.
            var	sargs = arguments.ToArray();
            Write7BitEncodedInt(sargs.Length);
            foreach(var sarg in sargs)
                Write(sarg);
        }

        /// <summary>
        /// The type checks run in order, and the first match wins. AdapterData and DataAck get
        /// their identifier written here, while the other helpers write their own. An unrecognized
        /// type throws NotSupportedException.
        /// </summary>
        public void WriteControlElement(object argument)
        {
            if(argument is AdapterData)
            {
                WriteCEI(ControlElementIdentifier.AdapterData);
                WriteAdapterData(argument as AdapterData);
                return;
            }
            if(argument is RoutingData)
            {
                WriteRoutingData(argument as RoutingData);
                return;
            }
            if(argument is RoutingAck)
            {
                WriteRoutingAck(argument as RoutingAck);
                return;
            }
            if(argument is RelayMessage)
            {
                WriteRelay(argument as RelayMessage);
                return;
            }
            if(argument is DataAck)
            {
                WriteCEI(ControlElementIdentifier.DataAck);
                base.Write((argument as DataAck).BufferAvailable);
                return;
            }
            throw new NotSupportedException();
        }

        public void WriteAdapterData(AdapterData ad)
        {
            // Both a null list and an empty list give flag 0, so the reader leaves
            // PhysicalEndpoints unassigned in either case.
            byte flags  = ((ad.PhysicalEndpoints != null && 0 < ad.PhysicalEndpoints.Count) ? (byte)1 : (byte)0);
            WriteAddress(ad.AdapterAddress);
            Write(flags);
            if((1 & flags) != 0)
                WriteStringList(ad.PhysicalEndpoints);
        }

        void WriteRoutingData(RoutingData routingdata)
        {
            byte flags    = (byte)(routingdata.More ? 1 : 0);
            // Null Rules is written as a zero count, and the reader then produces an empty array,
            // so null does not round-trip.
            var entries   = routingdata.Rules ?? new RoutingRule[0];
            WriteCEI(ControlElementIdentifier.RoutingData);
            Write(flags);
            WriteRecordCount(entries.Length);
            foreach (var entry in entries)
            {
                WriteTimestamp(entry.Timestamp);
                WriteAddress(entry.Destination);
                WriteMetric(entry.Metric);
            }
        }

        void WriteRoutingAck(RoutingAck routingack)
        {
            WriteCEI(ControlElementIdentifier.RoutingAck);
            WriteTimestamp(routingack.TimestampCommited);
        }

        /// <summary>
        /// Each optional field is written only when it differs from its default, and its bit value
        /// must match the one ReadRelayMessage tests. For example, Hop 0 and a Session of 0 give a
        /// flags byte without 1 and 4, and neither field is written.
        /// </summary>
        void WriteRelay(RelayMessage relay)
        {   
            int flags = 0;
            flags |= relay.Hop > default(byte) ? 1 : 0;
            flags |= relay.RequestTimestamp > default(DateTime) ? 2 : 0;
            flags |= relay.Session != 0L ? 4 : 0;
            flags |= relay.Setup != null ? 8 : 0;
            flags |= relay.AuthenticationData != null ? 16 : 0;
            WriteCEI(ControlElementIdentifier.RelayMessage);
            WriteAddress(relay.Sender);
            WriteAddress(relay.Recipient);
            WriteTimestamp(relay.Timestamp);
            Write(relay.Type.TypeID);
            Write((byte)flags);
            if ((1 & flags) != 0)
                Write((byte)relay.Hop);
            if ((2 & flags) != 0)
                WriteTimestamp(relay.RequestTimestamp);
            if ((4 & flags) != 0)
                Write(relay.Session);
            if ((8 & flags) != 0)
                WriteRelaySetupData(relay.Setup);
            if ((16 & flags) != 0)
                WriteBuffer(relay.AuthenticationData);
        }

        /// <summary>
        /// A null field is omitted, but an empty string or empty token is non-null and is still
        /// written.
        /// </summary>
        void WriteRelaySetupData(RelaySetupData setup)
        {
            int flags = 0;
            flags |= setup.NetworkDestination != null ? 1 : 0;
            flags |= setup.AccessToken != null ? 2 : 0;
            Write((byte)flags);
            if ((1 & flags) != 0)
                Write(setup.NetworkDestination); 
            if ((2 & flags) != 0)
                WriteBuffer(setup.AccessToken);
        }
    }
}
