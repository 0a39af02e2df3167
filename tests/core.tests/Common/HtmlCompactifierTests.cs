/*
 * Runs HtmlCompactifier with a resource taken from its own assembly over a head whose script names
 * that resource. It checks that the meta, style and title elements after the script still reach
 * the writer, in order and unchanged.
 */
using System.IO;
using System.Xml;
using Common.Html;
using Xunit;

namespace core.tests.Common;

public class HtmlCompactifierTests
{
    [Fact]
    public void NodesAfterAnInlinedScriptAndAStyleAreKept()
    {
        var html = "<html><head><script src='AONDAVListingStyle.css'>x</script><meta/><style>p{}</style><title>t</title></head></html>";
        var text = new StringWriter();
        using (var reader = XmlReader.Create(new StringReader(html)))
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            // WithResourceAssembly and WithResource are chained before Execute, so the named
            // resource can be found when the script is processed.
            new HtmlCompactifier().WithResourceAssembly(typeof(HtmlCompactifier).Assembly).WithResource("AONDAVListingStyle.css").Execute(reader, writer);
        }

        Assert.EndsWith("</script><meta /><style>p{}</style><title>t</title></head></html>", text.ToString());
    }
}
