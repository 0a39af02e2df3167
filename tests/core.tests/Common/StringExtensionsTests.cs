using Common;
using Xunit;

namespace core.tests.Common;

public class StringExtensionsTests
{
    [Fact]
    public void QuoteEscapesPerFormat()
    {
        Assert.Equal("'it''s'", "it's".Quote());
        Assert.Equal("\"say \"\"hi\"\"\"", "say \"hi\"".Quote(QuoteFormat.DoubleQuoteEscapeDuplicate));
        Assert.Equal("\"a\\\\b\\\"c\\n\"", "a\\b\"c\n".Quote(QuoteFormat.DoubleQuoteCStyle));
        Assert.Equal("\"x?a=1&amp;b=&lt;2&gt;\"", "x?a=1&b=<2>".Quote(QuoteFormat.ResourceIdentifier));
        Assert.Equal("<id@host>", "id@host".Quote(QuoteFormat.RFC822AddrSpec));
        Assert.Equal("[a]]b]", "a]b".SQLIDQuote());
    }

    [Fact]
    public void HostUriJoinsPathAndQueryAndQuotesBadScheme()
    {
        var query = new Dictionary<string, string> { ["q"] = "x y", ["n"] = "1" };

        Assert.Equal("https://example.org:8443/a/b?q=x%20y&n=1",
            new Uri("https://example.org:8443/ignored").ConstructHostUri(new[] { "a", "b" }, query));
        Assert.Equal("http://example.org/", new Uri("http://example.org:80/x").ConstructHostUri());

        var e = Assert.Throws<NotSupportedException>(() => new Uri("ftp://example.org/").ConstructHostUri());
        Assert.Equal("url protocol 'ftp' is not supported.", e.Message);
    }
}
