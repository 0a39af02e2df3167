/*
 * Checks two conversions: an exception tree turned into nested error info, and an XML record-set
 * descriptor parsed into its header, data set name and columns.
 */
using System.Reflection;
using System.Xml;
using QUASADEX.Commands.Errors;
using QUASADEX.Converter;
using QUASADEX.Database;
using Xunit;

namespace core.tests.QUASADEX;

public class QuasadexResultTests
{
    [Fact]
    public void ExceptionTreeBecomesNestedErrorInfoWithoutTheInvocationWrapper()
    {
        var x = new TargetInvocationException(new AggregateException(
            new InvalidOperationException("a"),
            new ArgumentException("b", new IOException("c"))));

        // The TargetInvocationException wrapper is dropped, so the root is the AggregateException,
        // with "a" and "b" as children and the IOException "c" nested under "b".
        var info = x.GetErrorInfo();

        Assert.IsType<ExceptionErrorInfo>(info);
        Assert.Equal(typeof(AggregateException).FullName, info.TypeName);
        Assert.Equal(new[] { "a", "b" }, info.Errors.Select(e => e.Message));
        Assert.Empty(info.Errors[0].Errors);
        Assert.Equal(typeof(IOException).FullName, info.Errors[1].Errors.Single().TypeName);
    }

    [Fact]
    public void ColumnsTakeTheLabelTemplateAndTheRootDefaultsUnlessTheyHaveTheirOwn()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<RecordSet xmlns='quasadex:p3757-02:recordset' Header='H' DataSetName='D' LabelTemplate='Col_$' IsVisibleByDefault='true'>"
            + "<Column Name='Id' /><Column Name='Size' Label='Bytes' IsVisibleByDefault='false' /></RecordSet>");

        var d = new RecordSetDescriptorParser().ParseXml(doc.DocumentElement);

        Assert.Equal(("H", "D"), (d.Header, d.DataSetName));
        // Id has no Label, so it takes the template 'Col_$' with its name in place of $, giving
        // "Col_Id", and the root's visibility true; Size keeps its own Label and false.
        Assert.Equal(new[] { ("Id", "Col_Id", true), ("Size", "Bytes", false) },
            d.Columns.Select(c => (c.Name, c.Label, c.IsVisibleByDefault)));
    }
}
