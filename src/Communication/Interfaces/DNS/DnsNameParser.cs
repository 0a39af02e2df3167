/*
 * Splits a dotted domain name into lowercase labels and encodes them in DNS wire form as
 * length-prefixed ASCII labels followed by a zero byte.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;

namespace Communication.Interfaces.DNS
{
  public class DnsNameParser
    : IDnsNameParser
  {
    public string[] Parse(string argument)
    {
      // Empty labels are dropped, so "Example.COM." and "example..com" both give ["example",
      // "com"].
      return argument.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.ToLower()).ToArray();
    }
    public byte[] EncodeName(string argument)
    {
      using (var buffer = new MemoryStream())
        using (var writer = new BinaryWriter(buffer))
        {
          foreach (var label in Parse(argument))
          {
            writer.Write((byte)label.Length);
            writer.Write(Encoding.ASCII.GetBytes(label));
          }
          writer.Write((byte)0);
          return buffer.ToArray();
        }

    }
  }
}
