/*
 * Round-trips attributes through the Common.Xml writer and reader extensions. A SHA-256 digest is
 * written as Binary32 text. A UTC time is written both by WriteAttributeDateTime and as EncodeU10
 * text. Each must read back equal, and the time must keep Utc kind. The file also checks that a
 * decimal with a point parses under a comma culture, and that time text that does not decode, or
 * is missing, throws ArgumentException.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Common;
using Common.Xml;
using Xunit;

namespace core.tests.Common;

public class XmlAttributeExtensionsTests
{
    /// <summary>
    /// AddTicks(1234567) gives a fraction of 0.1234567 s, so any encoding that drops digits below
    /// the second fails the equality checks.
    /// </summary>
    private static readonly DateTime Time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc).AddTicks(1234567);

    [Fact]
    public void DigestAndTimeAttributesReadBackAsWritten()
    {
        var digest = SHA256.HashData(new byte[] { 1, 2, 3 });
        var text = new StringWriter();
        using (var writer = XmlWriter.Create(text))
        {
            writer.WriteStartElement("e");
            writer.WriteAttributeBinary32("k", digest);
            writer.WriteAttributeDateTime("t", Time);
            writer.WriteAttributeString("u", DateTimeEncoding.EncodeU10(Time));
            writer.WriteEndElement();
        }

        using var reader = XmlReader.Create(new StringReader(text.ToString()));
        reader.MoveToContent();

        // 52 characters matches 5 bits per character: 32 bytes are 256 bits, and 256 / 5 = 51.2,
        // rounded up to 52, with no padding characters.
        Assert.Equal(52, reader.GetAttribute("k").Length);
        Assert.Equal(digest, reader.GetAttributeBinary32("k"));
        Assert.Equal(Time, reader.ReadAttributeDateTime("t"));
        Assert.Equal(DateTimeKind.Utc, reader.ReadAttributeDateTime("t").Kind);
        Assert.Equal(Time, reader.ReadAttributeDateTime("u"));
    }

    [Fact]
    public void DecimalAttributeReadsAlikeUnderACommaDecimalCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            using var reader = XmlReader.Create(new StringReader("<e d='1.5'/>"));
            reader.MoveToContent();

            Assert.Equal(1.5m, reader.ReadAttributeDecimal("d"));
        }
        finally
        {
            // The culture is restored in finally, so later code on this thread does not run under
            // de-DE.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData("<e t='4umzeh5c!l6v'/>")]
    [InlineData("<e t='zzzzzzzzzzzz'/>")]
    [InlineData("<e/>")]
    public void TimeAttributeThatDoesNotDecodeIsRejected(string xml)
    {
        using var reader = XmlReader.Create(new StringReader(xml));
        reader.MoveToContent();

        Assert.Throws<ArgumentException>(() => reader.ReadAttributeDateTime("t"));
    }
}
