/*
 * BinaryWriter that emits DNS wire-format pieces: big-endian 16- and 32-bit integers, the header
 * flags word, type and class codes, and names as length-prefixed ASCII labels. Callers write
 * fields in message order on the underlying stream.
 */
using System;
using System.Net;
using Communication.Interfaces.DNS.Query;
using System.IO;
using System.Text;

namespace Communication.Interfaces.DNS
{
  public class DnsWriter : BinaryWriter
  {
    public DnsWriter(Stream buffer)
      : base(buffer)
    {
    }
    public void WriteBe16(ushort value)
    {
      // BinaryWriter always writes little-endian, so on a little-endian host the value is swapped
      // first; 0x1234 then lands on the wire as bytes 12 34.
      this.Write(IPAddress.HostToNetworkOrder((short)value));
    }
    public void WriteBe32(uint value)
    {
      this.Write(IPAddress.HostToNetworkOrder((int)value));
    }
    public void WriteFlags(
      bool isquery,
      OperationCode opcode,
      bool truncated = false,
      bool recurserequested = false,
      bool recurseavailable = false,
      bool authoritative = false,
      ResponseCode rcode = ResponseCode.NoError)
    {
      int flags = 0;
      flags = isquery ? 0 : 0x8000;
      flags |= (int)opcode;
      flags |= (int)rcode;
      // These bit values match DnsMessage's accessors for truncation (0x0200) and recursion
      // (0x0100, 0x0080); for example, a recursive query with nothing else set writes 0x0100.
      if (authoritative) flags |= 0x0400;
      if (truncated) flags |= 0x0200;
      if (recurserequested) flags |= 0x0100;
      if (recurseavailable) flags |= 0x0080;
      this.WriteBe16((ushort)flags);
    }
    public void WriteClass(DnsClass cls)
    {
      this.WriteBe16((ushort)cls);
    }
    public void WriteType(DnsType type)
    {
      this.WriteBe16((ushort)type);
    }
    public void WriteName(string name)
    {
      // Empty labels are dropped and case is kept, unlike DnsNameParser, which lowercases. An
      // empty name writes only the terminating 0.
      var parts = name.Split(new Char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (var part in parts)
      {
        var labelbytes = Encoding.ASCII.GetBytes(part);
        this.Write((byte)labelbytes.Length);
        this.Write(labelbytes, 0, labelbytes.Length);
      }
      this.Write((byte)0);
    }
  }
}
