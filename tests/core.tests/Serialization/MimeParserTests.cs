/*
 * Parses a two-part MIME message and checks that each part's body comes out decoded from base64 or
 * quoted-printable. ReadParts walks the parser's parts in order and records each part's transfer
 * encoding and decoded text. The same message is then read with a small stream buffer and small
 * copy pieces, so encoded units fall across read boundaries and must still be joined correctly.
 */
using System.Text;
using Serialization.MIME;
using Serialization.MIME.Headers;
using Xunit;

namespace core.tests.Serialization;

public class MimeParserTests
{
    private const string Message = "MIME-Version: 1.0\r\nContent-Type: Multipart/Mixed; boundary=\"b1\"\r\n\r\npreamble\r\n"
        + "--b1\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\naGVsbG8gYmFz\r\nZTY0IHdvcmxk\r\n"
        + "--b1\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\ncaf=C3=A9 =3D soft=\r\nbreak\r\n"
        + "--b1--\r\n";

    /// <summary>
    /// The parser is already on its first entry, so the loop reads it before the first MoveNext;
    /// piece is the CopyTo buffer size.
    /// </summary>
    private static List<(string, string)> ReadParts(MimeCollection mime, int piece = 81920)
    {
        var parts = new List<(string, string)>();
        do
        {
            var encoding = mime.Headers.OfType<ContentTransferEncodingHeader>().SingleOrDefault()?.Mechanism;
            var body = new MemoryStream();
            mime.Content.CopyTo(body, piece);
            parts.Add((encoding, Encoding.UTF8.GetString(body.ToArray())));
        } while (mime.MoveNext());
        return parts;
    }

    [Fact]
    public void MultipartBodiesAreDecoded()
    {
        // The first entry is the multipart container itself, with no transfer encoding and an
        // empty body; its preamble is not returned as content.
        var expected = new[] { ((string)null, ""), ("base64", "hello base64 world"), ("quoted-printable", "café = softbreak") };

        var mime = new MimeParser().ParseData(new MemoryStream(Encoding.ASCII.GetBytes(Message)));
        Assert.Equal(expected, ReadParts(mime));

        // a 57-byte buffer hands the base64 body to the decoder with a quad split over two reads
        var small = new MimeReadStream(new MemoryStream(Encoding.ASCII.GetBytes(Message))) { BufferSize = 57 };
        // The stream is advanced once before ParseData receives it, and that first step must
        // succeed.
        Assert.True(small.MoveNext());
        Assert.Equal(expected, ReadParts(new MimeParser().ParseData(small)));
    }

    [Fact]
    public void PartsReadInSmallPiecesStayWhole()
    {
        var mime = new MimeParser().ParseData(new MemoryStream(Encoding.ASCII.GetBytes(Message)));
        // Copying five bytes at a time splits base64 quads and "=XX" escapes across reads, yet
        // both bodies still decode in full.
        Assert.Equal(new[] { ((string)null, ""), ("base64", "hello base64 world"), ("quoted-printable", "café = softbreak") }, ReadParts(mime, 5));
    }
}
