/*
 * Extension methods that render a DnsMessage as text. One produces a multi-line dump: the header,
 * each question, and each non-empty record section in fixed-width columns. The other produces a
 * one-line summary of the message type and its first question. The section printer picks each
 * record's detail by its runtime type and falls back to hex of the raw content bytes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using Communication.Interfaces.DNS.Query;
using Communication.Interfaces.DNS.Records;

namespace Communication.Interfaces.DNS
{
  public static class DnsMessageFormatter
  {
    public static string ToDebugString(this DnsMessage message)
    {
      var buffer = new StringBuilder();
      // TransactionID and Flags print as four hex digits; for example, 0x8180 prints as "8180".
      buffer.AppendLine("DNS transaction " + message.TransactionID.ToString("X4") + " message [" + message.GetType().Name + "] flags " + message.Flags.ToString("X4"));
      if (message.Questions.Any())
      {
        buffer.AppendLine(" Questions");
        foreach (var question in message.Questions)
        {
          buffer.AppendFormat("  {0,-30} {1,-7} {2,-7}",
            question.Name, question.Type, question.Class);
          buffer.AppendLine();
        }
      }
      // All three sections share one printer, and each is omitted entirely when empty.
      PrintAnswers(buffer, "Answers", message.Answers);
      PrintAnswers(buffer, "Authority", message.Authority);
      PrintAnswers(buffer, "Additional", message.Additional);
      return buffer.ToString();
    }
    public static string ToShortString(this DnsMessage message)
    {
      // A message with no questions still prints, using a placeholder A/INET question.
      var q = message.Questions.FirstOrDefault() ?? new Question("?missing", DnsType.A, DnsClass.INET);
      return 
        string.Format("{0,-12} {1} {2}", message.GetType().Name, q.Type, q.Name);
    }
    /// <summary>
    /// Writes the section heading, then one line per record: name, type and class padded to fixed
    /// widths, TTL, then a type-specific detail.
    /// </summary>
    private static void PrintAnswers(StringBuilder buffer, string v, IEnumerable<DnsRecord> answers)
    {
      if (answers.Any())
      {
        buffer.AppendLine(" " + v);
        foreach (var load in answers)
        {
          buffer.AppendFormat("  {0,-30} {1,-7} {2,-7} {3}",
            load.Name, load.Type, load.Class, load.TTL);
          buffer.Append(" ");
          // The first matching type wins; a record matching none of these types, with null
          // ContentBytes, ends with an empty detail.
          if (load is MX mx) buffer.Append(mx.Priority.ToString() + " " + mx.ServerName);
          else if (load is Abstract.DnsAddressRecord adr) buffer.Append(adr.Address.ToString());
          else if (load is Abstract.DnsNameRecord dnr) buffer.Append(dnr.AliasName ?? "(missing name)");
          else if (load is TXT txt) buffer.Append(txt.Value ?? "(missing value)");
          else if (load is SOA s) buffer.Append(new object[] { s.DomainName, s.Maintainer, s.Serial, s.Refresh, s.Retry, s.Expire }.ToSeparatorList(" "));
          else if (load.ContentBytes != null) buffer.Append(HexEncoding.GetString(load.ContentBytes));
          buffer.AppendLine();
        }
      }
    }
  }
}
