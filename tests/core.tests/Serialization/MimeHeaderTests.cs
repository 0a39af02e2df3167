using Serialization.MIME.Headers;
using Xunit;

namespace core.tests.Serialization;

public class MimeHeaderTests
{
    [Fact]
    public void HeadersReadCompositeValues()
    {
        var type = new ContentTypeHeader("Multipart/Mixed; boundary=\"x\"; charset=utf-8");
        var encoding = new ContentTransferEncodingHeader("quoted-printable");

        Assert.Equal(("multipart/mixed", true, "x", "utf-8"), (type.ContentType, type.IsMultiPart, type.Boundary, type.CharSet));
        Assert.Equal("quoted-printable", encoding.Mechanism);
    }
}
