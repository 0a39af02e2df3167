/*
 * Holds a DNS message: header counts, question and record sections, and the 16-bit Flags word from
 * which the opcode, response code and recursion and truncation bits are read. The count fields are
 * separate values and are not derived from the section lists.
 */
using System.Collections.Generic;
using Common;
using Communication.Interfaces.DNS.Query;

namespace Communication.Interfaces.DNS
{
  [HtmlConverterBinding("DnsMessageToHtmlConverter")]
  public class DnsMessage
  {
    public ushort TransactionID;
    public ushort Flags;
    public ushort QuestionCount;
    public ushort AnswerCount;
    public ushort AuthorityCount;
    public ushort AdditionalCount;
    public IEnumerable<Question> Questions;
    public IEnumerable<DnsRecord> Answers;
    public IEnumerable<DnsRecord> Authority;
    public IEnumerable<DnsRecord> Additional;
    /// <summary>
    /// The opcode sits in bits 11-14; for example, Flags 0x2800 shifted right by 11 gives 0x05, so
    /// the opcode is 5.
    /// </summary>
    public OperationCode Operation => (OperationCode)((Flags >> 11) & 0x0F);
    /// <summary>
    /// The response code is the low four bits; for example, Flags 0x8183 gives 3.
    /// </summary>
    public ResponseCode Code => (ResponseCode)(Flags & 0x0F);
    public bool RecurseDesired => 0 != (Flags & 0x100);
    public bool RecurseAvailable => 0 != (Flags & 0x0080);
    public bool IsTruncated => 0 != (Flags & 0x200);
    /// <summary>
    /// Sections start as empty arrays rather than null, so the formatter's Any() calls work on a
    /// fresh message.
    /// </summary>
    public DnsMessage()
    {
      Questions = new Question[0];
      Answers = new DnsRecord[0];
      Authority = new DnsRecord[0];
      Additional = new DnsRecord[0];
    }
  }
}
