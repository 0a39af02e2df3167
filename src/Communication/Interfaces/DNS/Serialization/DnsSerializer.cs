/*
 * Converts DNS messages to and from their wire bytes. Serializing first fixes up the counts and
 * record content with OnBeforeSerialize, then writes the header, the questions and the answers;
 * authority and additional records are never written. Deserializing reads the header, picks a
 * response or request object from the flags, then reads the question section and the three record
 * sections in order from the same reader. Each record is instantiated through the static type
 * table and its content bytes are parsed according to its class.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Common;
using Communication.Interfaces.DNS.Query;
using Communication.Interfaces.DNS.Records;
using Communication.Interfaces.DNS;
using Communication.Interfaces.DNS.Abstract;

namespace Communication.Interfaces.DNS.Serialization
{
  public class DnsSerializer
  {
    /// <summary>
    /// Upper limit on a record's content length, checked both when writing and when reading; for
    /// example, 600 content bytes throw.
    /// </summary>
    public const int MaximumDataLength = 0x200; // 512 byte
    /// <summary>
    /// Maps each supported record type to the class CreateRecord instantiates; a type missing here
    /// cannot be deserialized.
    /// </summary>
    private static readonly Dictionary<DnsType, Type> _recordtypes;
    static DnsSerializer()
    {
      _recordtypes = new Dictionary<DnsType, Type>();
      _recordtypes.Add(DnsType.A, typeof(A));
      _recordtypes.Add(DnsType.AAAA, typeof(AAAA));
      _recordtypes.Add(DnsType.NS, typeof(NS));
      _recordtypes.Add(DnsType.MX, typeof(MX));
      _recordtypes.Add(DnsType.SOA, typeof(SOA));
      _recordtypes.Add(DnsType.CNAME, typeof(CNAME));
      _recordtypes.Add(DnsType.PTR, typeof(PTR));
      _recordtypes.Add(DnsType.TXT, typeof(TXT));
      _recordtypes.Add(DnsType.SRV, typeof(SRV));
    }
    protected void Warning(string message)
    {
      Log.Warning("{0}", message);
    }
    public byte[] SerializeMessage(DnsMessage message)
    {
      using (var buffer = new MemoryStream())
        using (var dw = new DnsWriter(buffer))
        {
          this.SerializeMessage(message, dw);
          return buffer.ToArray();
        }
    }
    public DnsMessage DeserializeMessage(byte[] argument)
    {
      using (var ms = new MemoryStream(argument))
        using (var sr = new DnsReader(ms.ToArray()))
        {
          return this.DeserializeMessage(sr);
        }
    }
    /// <summary>
    /// Mutates the message before writing so the header counts match the question and answer lists
    /// actually emitted.
    /// </summary>
    public void SerializeMessage(
      DnsMessage message,
      DnsWriter writer)
    {
      this.OnBeforeSerialize(message);
      writer.WriteBe16(message.TransactionID);
      writer.WriteBe16(message.Flags);
      writer.WriteBe16(message.QuestionCount);
      writer.WriteBe16(message.AnswerCount);
      writer.WriteBe16(message.AuthorityCount);
      writer.WriteBe16(message.AdditionalCount);
      foreach (var item in message.Questions)
      {
        writer.WriteName(item.Name);
        writer.WriteType(item.Type);
        writer.WriteClass(item.Class);
      }
      foreach (var record in message.Answers)
      {
        writer.WriteName(record.Name);
        writer.WriteType(record.Type);
        writer.WriteClass(record.Class);
        writer.WriteBe32(record.TTL);
        var content = record.ContentBytes;
        // The content is preceded by its 16-bit length, and the cap keeps that length at 512 or
        // less.
        if (content.Length <= MaximumDataLength)
        {
          writer.WriteBe16((ushort)content.Length);
          writer.Write(content);
        }
        else throw new ArgumentException("E2613-12: DNS content overflow.");
      }
    }
    /// <summary>
    /// Sections must be read strictly in wire order, because every name and record advances the
    /// shared reader by a variable amount.
    /// </summary>
    public DnsMessage DeserializeMessage(DnsReader reader)
    {
      var tid = reader.ReadBe16();
      var flags = reader.ReadBe16();
      DnsMessage result;
      // The top bit of the flags word is the DNS QR bit; for example, flags 0x8180 give a
      // DnsResponse and 0x0100 a DnsRequest.
      if (0 != (flags & 0x8000)) result = new DnsResponse();
      else result = new DnsRequest();
      result.TransactionID = tid;
      result.Flags = flags;
      result.QuestionCount = reader.ReadBe16();
      result.AnswerCount = reader.ReadBe16();
      result.AuthorityCount = reader.ReadBe16();
      result.AdditionalCount = reader.ReadBe16();
      // ToArray runs each lazy iterator at once, so the sections are consumed one after another in
      // this order.
      result.Questions = ReadQuestions(reader, result.QuestionCount).ToArray();
      result.Answers = ReadAnswers(reader, result.AnswerCount).ToArray();
      result.Authority = ReadAnswers(reader, result.AuthorityCount).ToArray();
      result.Additional = ReadAnswers(reader, result.AdditionalCount).ToArray();
      // Trailing bytes are parsed as records and discarded; if they do not form a valid record,
      // reading them can throw.
      while (reader.BaseStream.Position < reader.BaseStream.Length)
      {
        ReadResourceRecord(reader);
      }
      return result;
    }
    private void OnBeforeSerialize(
      DnsMessage message)
    {
      // The casts to ushort wrap, so more than 65535 entries would give a wrong count in the
      // header.
      message.QuestionCount = (ushort)message.Questions.Count();
      message.AnswerCount = (ushort)message.Answers.Count();
      // These sections are not serialized, so their counts are forced to zero to keep the header
      // consistent.
      message.AuthorityCount = 0;
      message.AdditionalCount = 0;
      foreach (var record in message.Answers)
      {
        // Content is generated only when none is set, so bytes assigned earlier are kept as they
        // are.
        if (record.ContentBytes == null)
        {
          // A null address yields empty content, which the zero-length check below then reports.
          if (record is DnsAddressRecord adr) adr.ContentBytes = adr.Address?.GetAddressBytes() ?? new byte[0];
          else if (record is DnsNameRecord dnr) dnr.ContentBytes = new DnsNameParser().EncodeName(dnr.AliasName);
          else record.ContentBytes = this.BuildContent(record);
        }
        if (0 == record.ContentLength)
        {
          Log.Warning("W2614-13: DNS record " + record.Type.ToString() + " had no content.");
        }
      }
    }
    /// <summary>
    /// Produces raw content for MX, SOA and SRV through a temporary writer; any other record type
    /// reaching here throws.
    /// </summary>
    private byte[] BuildContent(
      DnsRecord record)
    {
      using (var buffer = new MemoryStream())
        using (var writer = new DnsWriter(buffer))
        {
          if (record is MX mx)
          {
            writer.WriteBe16(mx.Priority);
            writer.WriteName(mx.ServerName);
          }
          else if (record is SOA soa) this.WriteSOA(writer, soa);
          else if (record is SRV srv)
          {
            writer.WriteBe16(srv.Priority);
            writer.WriteBe16(srv.Weight);
            writer.WriteBe16(srv.Port);
            writer.WriteName(srv.Target);
          }
          else throw new NotImplementedException("E2614-27: TODO: DNS record [" + record + "] build content.");
          return buffer.ToArray();
        }
    }
    private void WriteSOA(
      DnsWriter writer, 
      SOA soa)
    {
      writer.WriteName(soa.DomainName);
      writer.WriteName(soa.Maintainer);
      writer.WriteBe32(soa.Serial);
      writer.WriteBe32(soa.Refresh);
      writer.WriteBe32(soa.Retry);
      writer.WriteBe32(soa.Expire);
      writer.WriteBe32(soa.Minimum);
    }
    /// <summary>
    /// Lazy: nothing is read until the sequence is enumerated, and each step consumes one question
    /// from the reader.
    /// </summary>
    private IEnumerable<Question> ReadQuestions(DnsReader reader, int count)
    {
      while (0 < count--)
      {
        yield return this.ReadQuestion(reader);
      }
    }
    private Question ReadQuestion(DnsReader reader)
    {
      var result = new Question();
      result.Name = reader.ReadName();
      result.Type = reader.ReadDnsType();
      // The class value is cast directly, so values outside the enum are kept as they are.
      result.Class = (DnsClass)reader.ReadBe16();
      return result;
    }
    private IEnumerable<DnsRecord> ReadAnswers(DnsReader reader, int count)
    {
      while (0 < count--)
      {
        yield return this.ReadResourceRecord(reader);
      }
    }
    private DnsRecord ReadResourceRecord(DnsReader reader)
    {
      DnsRecord result;
      var name = reader.ReadName();
      var rtype = reader.ReadDnsType();
      var rcls = (DnsClass)reader.ReadBe16();
      var ttl = (int)reader.ReadBe32();
      var len = reader.ReadBe16();
      // The length is checked before any content is read, so an oversized record aborts the whole
      // parse.
      if(MaximumDataLength < len)
      {
        throw new ArgumentException("E2614-10: DNS record format data overflow.");
      }
      // Content start position, passed with the parent reader to each sub-reader along with the
      // content bytes.
      var offset = reader.BaseStream.Position;
      // Reading the content here advances the outer reader past this record, whatever happens in
      // the parsing below.
      var content = reader.ReadBytes(len);
      // Called outside the try block, so an unsupported type propagates and stops deserialization.
      result = this.CreateRecord(rtype);
      result.Name = name;
      result.Type = rtype;
      result.Class = rcls;
      // Casting the int back to uint restores the original 32-bit TTL value unchanged.
      result.TTL = (uint)ttl;
      try
      {
        if (result is DnsAddressRecord adr)
        {
          adr.Address = new System.Net.IPAddress(content);
        }
        else if (result is TXT txt)
        {
          txt.Value = new DnsReader(reader, offset, content).ReadTextData();
        }
        else if (result is SRV srv)
        {
          var sr = new DnsReader(reader, offset, content);
          srv.Priority = sr.ReadBe16();
          srv.Weight = sr.ReadBe16();
          srv.Port = sr.ReadBe16();
          srv.Target = sr.ReadName();
        }
        else if (result is DnsNameRecord dnr)
        {
          dnr.AliasName = new DnsReader(reader, offset, content).ReadName();
        }
        else if (result is MX mx)
        {
          var sr = new DnsReader(reader, offset, content);
          mx.Priority = sr.ReadBe16();
          mx.ServerName = sr.ReadName();
        }
        else if (result is SOA soa)
        {
          this.ReadSOAContent(soa, new DnsReader(reader, offset, content));
        }
        else
        {
          this.Warning("W2614-25: DNS record " + rtype.ToString() + " content was not expanded.");
        }
      }
      catch(Exception xc)
      {
        Log.Warning("R2614-18: DNS record {0} content parsing error:\n{1}", result, xc);
      }
      return result;
    }
    private void ReadSOAContent(SOA soa, DnsReader reader)
    {
      soa.DomainName = reader.ReadName();
      soa.Maintainer = reader.ReadName();
      soa.Serial = reader.ReadBe32();
      soa.Refresh = reader.ReadBe32();
      soa.Retry = reader.ReadBe32();
      soa.Expire = reader.ReadBe32();
      soa.Minimum = reader.ReadBe32();
    }
    /// <summary>
    /// Creates the record object through reflection from the type table, throwing
    /// NotSupportedException for unmapped types.
    /// </summary>
    private DnsRecord CreateRecord(DnsType ltype)
    {
      DnsRecord result;
      if (_recordtypes.TryGetValue(ltype, out var t))
      {
        result = (DnsRecord)Activator.CreateInstance(t);
      }
      else throw new NotSupportedException("E2614-24: DNS record type " + ltype.ToString() + " was not supported.");
      return result;
    }
  }
}
