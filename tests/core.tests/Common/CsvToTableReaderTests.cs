/*
 * Tests CSV import with a header row and semicolon-separated fields.
 */
using System.IO;
using System.Text;
using Common.Data;
using Xunit;

namespace core.tests.Common;

public class CsvToTableReaderTests
{
    [Fact]
    public void ImportReadsHeaderRowAsColumnNames()
    {
        var csv = "id;name;id\n1; Anna ;x\n2;;y;extra\n";
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(csv));

        var table = new CsvToTableReader { HasColumnNames = true }.Parse(stream).Table;

        // A repeated header becomes "id_2". A field beyond the header gets the generated name
        // "Column1".
        Assert.Equal(new[] { "id", "name", "id_2", "Column1" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName, table.Columns[2].ColumnName, table.Columns[3].ColumnName });
        Assert.Equal(2, table.Rows.Count);
        // Spaces around a field are trimmed, and an empty field becomes DBNull.
        Assert.Equal("Anna", table.Rows[0]["name"]);
        Assert.Equal(System.DBNull.Value, table.Rows[1]["name"]);
        Assert.Equal("extra", table.Rows[1][3]);
    }
}
