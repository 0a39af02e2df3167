/*
 * Encodes and decodes the bodies of the three network status message types. Serialize picks an
 * encoder by the message's runtime type, and Deserialize picks a decoder by a caller-supplied type
 * ID that equals the message class's TypeID constant. Every record starts with a one-byte field
 * mask, except a service endpoint descriptor, whose address comes first. A field is written only
 * when its bit is set, which happens when it is non-null, non-empty or non-zero. Decoders read
 * fields in the same bit order and leave absent ones at their defaults, so empty lists come back
 * as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical.Elements;

namespace BRIVOTEC.Network.Logical.Serialization;

public class NetworkMessageSerializer: IMessageSerializer
{
    public NetworkMessageSerializer()
    {

    }


    /// <summary>
    /// Writes only the message body; no type ID is written here, so Deserialize needs the type
    /// passed in. Other message types throw NotSupportedException.
    /// </summary>
    public void Serialize(MessageWriter writer, Message message)
    {
        switch (message)
        {
        case NetworkStatusMessage nsm:
            SerializeNetworkStatus(writer,nsm);
            break;
        case TransmissionStatusMessage tsm:
            SerializeTransmissionStatus(writer,tsm);
            break;
        case ServiceStatusMessage ssm:
             SerializeServiceStatus(writer,ssm);
             break;
        default:
            throw new NotSupportedException($"E3967-08: message [{message}] serialization was not supported by [{GetType().Name}].");
        }

    }

    /// <summary>
    /// TypeID 0x0100, 0x0101 and 0x0102 select the three decoders; any other ID throws
    /// NotSupportedException.
    /// </summary>
    public Message Deserialize(MessageType type, MessageReader reader)
    {
        switch (type.TypeID)
        {
        case NetworkStatusMessage.TypeID:
            return DeserializeNetworkStatus(reader);
        case TransmissionStatusMessage.TypeID:
            return DeserializeTransmissionStatus(reader);
        case ServiceStatusMessage.TypeID:
            return DeserializeServiceStatus(reader);
        default:
            throw new NotSupportedException($"E3967-12: message-type [" + type + "] was not supported.");
        }
    }

    /// <summary>
    /// Layout: a mask byte, then UserText if bit 0x01 is set, then, if bit 0x02 is set, a 16-bit
    /// count followed by a 16-bit tag and one buffer of encoded bytes for each entry.
    /// </summary>
    private void SerializeNetworkStatus(MessageWriter writer, NetworkStatusMessage message)
    {
        var fieldmask = 0;
        // Null contents are treated as empty, and an empty list sets no bit.
        var contents = message.Contents ?? new List<object>();

        fieldmask |= (message.UserText != null)?0x0001:0;
        fieldmask |= (0 < contents.Count)?0x0002:0;

        writer.Write((byte)fieldmask);

        if ((fieldmask & 0x0001)!= 0)
        {
            writer.Write(message.UserText);
        }

        if ((fieldmask & 0x0002)!= 0)
        {
            writer.Write((ushort)contents.Count);

            foreach (var value in contents)
            {
                object element = value;

                // Entries already in NetworkStatusElement form, such as undecoded ones from
                // DeserializeNetworkStatusElement, are written unchanged; other objects pass
                // through the loop once, since the conversion returns a NetworkStatusElement or
                // throws.
                while (element is not NetworkStatusElement)
                {
                    element = SerializeNetworkStatusElement(element);
                }
                var output = (NetworkStatusElement)element;

                writer.Write((ushort)output.Tag);
                writer.WriteBuffer(output.Data);
            }
        }
    }


    /// <summary>
    /// Encodes a ServiceResolverElement into its own memory stream so its bytes can be written as
    /// one tagged buffer; the tag is always ServiceResolver, and any other object throws
    /// NotSupportedException.
    /// </summary>
    private NetworkStatusElement SerializeNetworkStatusElement(object argument)
    {
        var result = new NetworkStatusElement();

        result.Tag = NetworkStatusIdentifier.ServiceResolver;

        using (var stream = new MemoryStream())
        {
            using (var writer = new MessageWriter(stream))
            {

                if (argument is ServiceResolverElement s)
                {
                    SerializeServiceResolver(writer,s);
                }
                else
                {
                    throw new NotSupportedException($"E3988-04: network status element [{argument}] was not supported.");
                }
            }

        // MemoryStream.ToArray still returns the bytes even if disposing the writer closed the
        // stream.
        result.Data = stream.ToArray();
        }


        return result;
    }

    /// <summary>
    /// Mirrors SerializeNetworkStatus; with bit 0x02 unset, Contents stays null, and each entry is
    /// decoded from its own buffer.
    /// </summary>
    private NetworkStatusMessage DeserializeNetworkStatus(MessageReader reader)
    {
        var result = new NetworkStatusMessage();

        var fieldmask = (int)reader.ReadByte();


        if ((fieldmask & 0x0001)!= 0)
        {
            result.UserText = reader.ReadString();
        }

        if ((fieldmask & 0x0002)!= 0)
        {
            int count = reader.ReadUInt16();

            for (int i = 0; i < count; ++i)
            {
                NetworkStatusElement ns = new();

                ns.Tag  = (NetworkStatusIdentifier)reader.ReadUInt16();
                ns.Data = reader.ReadBuffer();

                result = result.WithContent(DeserializeNetworkStatusElement(ns));
            }

        }


        return result;
    }

    /// <summary>
    /// The reader works on a stream over this entry's bytes only, so decoding cannot run into the
    /// next entry. An unknown tag logs a warning and returns the raw element, which
    /// SerializeNetworkStatus writes back unchanged.
    /// </summary>
    private object DeserializeNetworkStatusElement(NetworkStatusElement element)
    {
        using (var stream = new MemoryStream(element.Data))
        {
            using (var reader = new MessageReader(stream))
            {
                if (element.Tag == NetworkStatusIdentifier.ServiceResolver)
                {
                    return DeserializeServiceResolver(reader);
                }
                else
                {
                    Log.CreateWarning().WithHeader($"W3988-07: network status element {element.Tag} was not decoded.").Submit();

                    return element;
                }
            }

        }

    }

    /// <summary>
    /// Bits: 0x01 for Action as one byte, 0x02 for ServiceName, 0x04 for the endpoint count and
    /// descriptors, and 0x08 for MaximumDepth, written in that order. A zero action and a zero
    /// depth are omitted and decode back to zero. Example: a nonzero action, a set name, no
    /// endpoints and depth 3 give mask 0x0B.
    /// </summary>
    private void SerializeServiceResolver(MessageWriter writer, ServiceResolverElement element)
    {
        int fieldmask = 0;

        fieldmask |= (element.Action != 0)?0x0001:0;
        fieldmask |= (element.ServiceName != null)?0x0002:0;
        fieldmask |= (!IsEmptyList(element.Endpoints))?0x0004:0;
        fieldmask |= (element.MaximumDepth != 0)?0x0008:0;

        writer.Write((byte)fieldmask);

        if ((fieldmask & 0x0001)!= 0)
        {
            writer.Write((byte)element.Action);
        }

        if ((fieldmask & 0x0002)!= 0)
        {
            writer.Write(element.ServiceName);
        }

        if ((fieldmask & 0x0004)!= 0)
        {
            writer.WriteRecordCount(element.Endpoints.Count);

            foreach (var c in element.Endpoints)
            {
                SerializeServiceEndpointDescriptor(writer,c);
            }
        }

        if ((fieldmask & 0x0008)!= 0)
        {
            writer.Write(element.MaximumDepth);
        }



    }

    /// <summary>
    /// Must read fields in the same bit order as SerializeServiceResolver, since the stream carries
    /// no field tags.
    /// </summary>
    private ServiceResolverElement DeserializeServiceResolver(MessageReader reader)
    {
        var fieldmask = (int)reader.ReadByte();
        var result = new ServiceResolverElement();

        if ((fieldmask & 0x0001)!= 0)
        {
            result.Action = (ServiceResolverAction)reader.ReadByte();
        }

        if ((fieldmask & 0x0002)!= 0)
        {
            result.ServiceName = reader.ReadString();
        }

        if ((fieldmask & 0x0004)!= 0)
        {
            int count = reader.ReadRecordCount();

            result.Endpoints = new();

            for (int i = 0; i < count; ++i)
            {
                result.Endpoints.Add(DeserializeServiceEndpointDescriptor(reader));
            }
        }

        if ((fieldmask & 0x0008) != 0)
        {
            result.MaximumDepth = reader.ReadInt32();
        }

        return result;
    }

    /// <summary>
    /// The service address always comes first, in NameAndKey format, before the mask byte. Bit 0x01
    /// marks bindings and bit 0x02 the origin, which is written without a format argument.
    /// ExpirationTime is not encoded.
    /// </summary>
    public void SerializeServiceEndpointDescriptor(MessageWriter writer, ServiceEndpointDescriptor sep)
    {
        var fieldmask = 0;

        fieldmask |= (!IsEmptyList(sep.Bindings))?0x0001:0;
        fieldmask |= (sep.Origin != null)?0x0002:0;

        writer.WriteAddress(sep.ServiceAddress,NetworkAddressFormat.NameAndKey);
        writer.Write((byte)fieldmask);

        if ((fieldmask & 0x0001)!=0)
        {

            writer.WriteRecordCount(sep.Bindings.Count);

            foreach (var c in sep.Bindings)
            {
                writer.WriteAdapterData(c);
            }
        }

        if ((fieldmask & 0x0002)!=0)
        {
            writer.WriteAddress(sep.Origin);
        }
    }

    /// <summary>
    /// Reads the address before the mask, matching SerializeServiceEndpointDescriptor;
    /// ExpirationTime stays at its default.
    /// </summary>
    public ServiceEndpointDescriptor DeserializeServiceEndpointDescriptor(MessageReader reader)
    {
        var result = new ServiceEndpointDescriptor();
        var fieldmask = -1;

        result.ServiceAddress = reader.ReadAddress();
        fieldmask = reader.ReadByte();

        if ((fieldmask & 0x0001)!= 0)
        {
            int count = reader.ReadRecordCount();
            result.Bindings    = new ();

            for (int i = 0; i < count; ++i)
            {
                result.Bindings.Add(reader.ReadAdapterData());
            }

        }

        if ((fieldmask & 0x0002)!= 0)
        {
            result.Origin = reader.ReadAddress();
        }

        return result;
    }

    /// <summary>
    /// Bits: 0x01 for a 16-bit status code, 0x02 for reason text, 0x04 for the address list and
    /// 0x08 for a 64-bit session, read in that order.
    /// </summary>
    private TransmissionStatusMessage DeserializeTransmissionStatus(MessageReader reader)
    {
        var result = new TransmissionStatusMessage();
        var fieldmask = (int)reader.ReadByte();

        if ((fieldmask & 0x01) != 0)
        {
            result.StatusCode = (TransmissionStatusCode)reader.ReadUInt16();
        }

        if ((fieldmask & 0x02)!= 0)
        {
            result.ReasonText = reader.ReadString();
        }

        if ((fieldmask & 0x04)!= 0)
        {
            result.AdapterList = reader.ReadAddressList().ToList();
        }

        if ((fieldmask & 0x08)!= 0)
        {
            result.Session = reader.ReadInt64();
        }

        return result;
    }

    /// <summary>
    /// A zero status, a zero session, and a null or empty adapter list are omitted, so they decode
    /// as zero or null.
    /// </summary>
    private void SerializeTransmissionStatus(MessageWriter writer, TransmissionStatusMessage message)
    {
        int fieldmask = 0;

        fieldmask |= (message.StatusCode != 0)?0x0001:0;
        fieldmask |= (message.ReasonText != null)?0x0002:0;
        fieldmask |= (message.AdapterList != null && 0 < message.AdapterList.Count)?0x0004:0;
        fieldmask |= (message.Session != 0)?0x0008:0;

        writer.Write((byte)fieldmask);

        if ((fieldmask & 0x01)!= 0)
        {
            writer.Write((ushort)message.StatusCode);
        }

        if ((fieldmask & 0x02)!= 0)
        {
            writer.Write(message.ReasonText);
        }

        if ((fieldmask & 0x04)!= 0)
        {
            writer.WriteAddressList(message.AdapterList);
        }

        if ((fieldmask & 0x08)!= 0)
        {
            writer.Write(message.Session);
        }


    }


    /// <summary>
    /// The status code is written as a 32-bit integer under bit 0x01 and omitted when zero; bit
    /// 0x02 carries ErrorMessage.
    /// </summary>
    private void SerializeServiceStatus(MessageWriter writer, ServiceStatusMessage servicestatus)
    {
        int fieldmask = 0;

        fieldmask |= (servicestatus.StatusCode != 0)?0x0001:0;
        fieldmask |= (servicestatus.ErrorMessage != null)?0x0002:0;

        writer.Write((byte)fieldmask);

        if ((fieldmask & 0x0001) != 0)
        {
            writer.Write((int)servicestatus.StatusCode);
        }

        if ((fieldmask & 0x0002)!= 0)
        {
            writer.Write(servicestatus.ErrorMessage);
        }
    }

    /// <summary>
    /// Reads the code as a 32-bit integer to match SerializeServiceStatus.
    /// </summary>
    private Message DeserializeServiceStatus(MessageReader reader)
    {
        var result = new ServiceStatusMessage();
        int fieldmask = reader.ReadByte();

        if ((fieldmask & 0x0001)!= 0)
        {
            result.StatusCode = (ServiceStatusCode)reader.ReadInt32();
        }


        if ((fieldmask & 0x0002)!= 0)
        {
            result.ErrorMessage = reader.ReadString();
        }

        return result;
    }

    /// <summary>
    /// Treats null and empty alike, so both leave the list's mask bit clear.
    /// </summary>
    private static bool IsEmptyList<T>(List<T> argument)

    {
        return argument == null || argument.Count == 0;
    }

}
