using System.Linq;
using System.Xml;
using Common.Keywords;
using Xunit;

namespace core.tests.Common;

public class KeywordExtractorTests
{
    [Fact]
    public void ScoresNamesTheirHumpsAndTheParts()
    {
        var dom = new XmlDocument();
        dom.LoadXml("<html><head><title>KeywordExtractor</title></head><body>read file.txt</body></html>");

        var keywords = new KeywordExtractor().Extract(dom, "doc:1")
            .OrderBy(k => k.Keyword).Select(k => k.Keyword + "=" + k.Score);

        // The title scores 7 * 3 plus the length; humps at half, parts of file.txt at a third.
        Assert.Equal("extractor=15 file=2 file.txt=8 keyword=14 keywordextractor=37 read=4 txt=1",
            string.Join(" ", keywords));
    }
}
