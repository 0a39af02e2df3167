using System.Text.RegularExpressions;
using SQL2DB.Exceptions;
using SQL2DB.Interfaces;
using SQL2DB.Language.Constraints;
using SQL2DB.Language.Schemas;
using SQL2DB.Parser;
using Xunit;

namespace core.tests.SQL2DB;

/// <summary>
/// The compiler alone (no engine): SQL text to VM byte code and its listing.
/// </summary>
public class SQLCompilerTests
{
    private const string Schema = @"
CREATE SCHEMA 1 shop
CREATE TABLE 1 shop.customers (id INT NOT NULL, name VARCHAR(40) NULL, CONSTRAINT customers_pk PRIMARY KEY (id))
CREATE TABLE 2 shop.orders (id INT NOT NULL, customer INT NOT NULL, amount INT NULL, CONSTRAINT orders_pk PRIMARY KEY (id))
";

    private static IDataEngineCodelet Compile(string sql)
    {
        var compiler = new SQLCompiler();
        compiler.ParseSchema(Schema);
        return compiler.GenerateDynamicCode(new SQLCompilerParameters { SQLText = sql });
    }

    /// <summary>
    /// The listing's instructions as (address, "Name operand") and its labels with the address
    /// of the instruction that follows them.
    /// </summary>
    private static (List<(int Address, string Text)> Ins, Dictionary<string, int> Labels) Read(string listing)
    {
        var ins = new List<(int, string)>();
        var labels = new Dictionary<string, int>();
        var pending = new List<string>();
        foreach (var line in listing.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            var m = Regex.Match(line, @"^\s+([0-9A-F]{4})\s+-?\d+\s+(.*)$");
            if (m.Success)
            {
                var address = Convert.ToInt32(m.Groups[1].Value, 16);
                ins.Add((address, Regex.Replace(m.Groups[2].Value.Trim(), @"\s+", " ")));
                pending.ForEach(l => labels[l] = address);
                pending.Clear();
            }
            else if (Regex.Match(line, @"^(\S+):$") is { Success: true } l)
                pending.Add(l.Groups[1].Value);
        }
        return (ins, labels);
    }

    private static List<string> Body(IDataEngineCodelet code)
        => Read(code.Listing).Ins.Select(i => i.Text).SkipWhile(t => !t.StartsWith("ProcedureEnter")).Skip(1).ToList();

    [Theory]
    [InlineData("1 + 2 * 3", "LoadInt32 1|LoadInt32 2|LoadInt32 3|BinaryOperation *|BinaryOperation +")]
    [InlineData("(1 + 2) * 3", "LoadInt32 1|LoadInt32 2|BinaryOperation +|LoadInt32 3|BinaryOperation *")]
    [InlineData("10 - 4 - 3", "LoadInt32 10|LoadInt32 4|BinaryOperation -|LoadInt32 3|BinaryOperation -")]
    public void ArithmeticFollowsPrecedenceAndGoesLeftToRight(string expression, string code)
    {
        var body = Body(Compile("DECLARE @a INT\nSET @a = " + expression + "\nPRINT @a"));

        Assert.Equal(code.Split('|').Append("VariableSet @a").Append("VariableGet @a").Append("Print"), body.Take(body.Count - 2));
    }

    [Fact]
    public void ValuesOfAnotherTypeAreConverted()
    {
        // INT into a VARCHAR variable; an INT left operand before a BIGINT operand
        var body = Body(Compile("DECLARE @s VARCHAR(10)\nDECLARE @b BIGINT\nSET @s = 5\nSET @b = 1 + @b"));

        Assert.Equal(new[] { "LoadInt32 5", "ConvertValue VARCHAR", "VariableSet @s",
            "LoadInt32 1", "ConvertValue BIGINT", "VariableGet @b", "BinaryOperation +", "VariableSet @b" },
            body.Take(8));
    }

    [Fact]
    public void BranchesOfIfAndWhileJumpToTheirLabels()
    {
        var code = Compile("DECLARE @i INT\nSET @i = 0\nWHILE @i < 3\nBEGIN\nSET @i = @i + 1\nEND\nIF @i = 3 PRINT 'yes' ELSE PRINT 'no'");
        var (ins, labels) = Read(code.Listing);
        int Offset(int address) => (BitConverter.ToInt32(code.CommandCode, address) << 18) >> 18;

        var branches = ins.Where(i => Regex.IsMatch(i.Text, "^(BranchIfFalse|Jump) ")).ToList();
        Assert.Equal(new[] { "BranchIfFalse s", "Jump s", "BranchIfFalse s", "Jump s" }, branches.Select(b => b.Text.Substring(0, b.Text.IndexOf(' ') + 2)));
        foreach (var (address, text) in branches)
            Assert.Equal(labels[text.Split(' ')[1]] - address, Offset(address));
        // the loop jumps back to its condition, which starts with the load of @i
        var loop = branches[1];
        Assert.True(Offset(loop.Address) < 0);
        Assert.Equal("VariableGet @i", ins.Single(i => i.Address == loop.Address + Offset(loop.Address)).Text);
        // the IF's false branch lands on PRINT 'no'
        Assert.Equal("LoadString no", ins.Single(i => i.Address == branches[2].Address + Offset(branches[2].Address)).Text);
    }

    [Fact]
    public void SelectsWithSubqueriesCaseFunctionGroupingAndOrdering()
    {
        var listing = Compile("SELECT c.name, CASE WHEN c.id > 2 THEN 'big' ELSE 'small' END FROM customers c"
            + " WHERE c.id IN (SELECT o.customer FROM orders o) AND EXISTS (SELECT o.id FROM orders o WHERE o.customer = c.id)"
            + " ORDER BY c.name\n"
            + "SELECT o.customer, SUM(o.amount) FROM orders o WHERE LEN('abc') = 3 GROUP BY o.customer ORDER BY o.customer").Listing;
        var body = string.Join("|", Read(listing).Ins.Select(i => i.Text));

        // both subqueries join the nested iteration as quantified scans of orders, and each
        // counts its match once its condition holds; IN compares the outer value with the
        // subquery's value
        Assert.Equal(2, Regex.Matches(listing, @"\[o\]\s+SELECT FullScan\s+\[shop\]\.\[orders\]\.\[orders_pk\]\s+QUANTIFIED").Count);
        Assert.Matches(@"CursorGetField \S+ 1 \[customers\]\.\[id\] \(0\)\|CursorGetField \S+ 2 \[orders\]\.\[customer\] \(0\)\|BinaryOperation =\|BranchIfFalse \S+\|VariableIncrement \$L\d+_Quantified", body);
        Assert.Matches(@"CursorGetField \S+ 2 \[orders\]\.\[customer\] \(0\)\|CursorGetField \S+ 1 \[customers\]\.\[id\] \(0\)\|BinaryOperation =\|BranchIfFalse \S+\|VariableIncrement \$L\d+_Quantified", body);
        // CASE: condition, on to the next alternative when false, value, jump to the end
        Assert.Matches(@"BinaryOperation >\|BranchIfFalse (\S+)\|LoadString big\|Jump (\S+)\|LoadString small", body);
        // the constant condition with the function call is tested once before the scan
        Assert.Matches(@"LoadString abc\|Call LEN\|LoadInt32 3\|BinaryOperation =\|BranchIfFalse \S+\|CursorSelect", body);
        Assert.Matches(@"AGGREGATION \[o\]\.\[customer\]", listing);
        Assert.Equal(3, Regex.Matches(body, @"SpoolerSort").Count);
    }

    [Fact]
    public void OrderingByAnExpressionSortsTheRows()
    {
        var listing = Compile("SELECT c.name FROM customers c ORDER BY LEN(c.name)\n"
            + "SELECT o.customer, SUM(o.amount) FROM orders o GROUP BY o.customer ORDER BY SUM(o.amount) DESC").Listing;

        // one sort for each ORDER BY, one for the grouping
        Assert.Equal(3, Regex.Matches(listing, @"SpoolerSort").Count);
    }

    [Fact]
    public void ScalarSubqueryAndBuiltInCalls()
    {
        var body = string.Join("|", Body(Compile("DECLARE @a INT\nSET @a = (SELECT MAX(o.amount) FROM orders o WHERE o.customer = 1)\n"
            + "SELECT @@ROWCOUNT, COALESCE(@a, 1), CONVERT(VARCHAR(10), @a)")));

        // the subquery leaves its aggregate, which the SET stores
        Assert.Matches(@"AggregateAccumulate (\$L\d+_AGG_0), Maximum\|.*\|VariableGet \1\|CursorClose \S+\|VariableSet @a", body);
        // CONVERT gets the target type id (VARCHAR is 4); COALESCE is called with its argument
        // count and result type; @@ROWCOUNT is a call without arguments
        Assert.Matches(@"LoadInt32 4\|VariableGet @a\|Call CONVERT\|VariableGet @a\|LoadInt32 1\|CallVarg COALESCE \(2, INT\)\|Call _GET_ROWCOUNT\|RecordEnd", body);
    }

    [Fact]
    public void DatePartGoesAsItsTicksAndCoalesceTakesTheFirstTypedArgument()
    {
        var body = string.Join("|", Body(Compile("SELECT DATEADD(day, 1, GETUTCDATE()), DATEDIFF(hh, GETUTCDATE(), GETUTCDATE()), COALESCE(NULL, 'x')")));

        // the record's values go in reverse order
        Assert.StartsWith("RowCountReset|RecordSetHeader ( DATETIME (0), INT, VARCHAR (1) )", body);
        Assert.Contains("LoadNull|LoadString x|CallVarg COALESCE (2, VARCHAR (1))|LoadInt64 36000000000|Call GETUTCDATE|Call GETUTCDATE|Call DATEDIFF"
            + "|LoadInt64 864000000000|LoadInt32 1|Call GETUTCDATE|Call DATEADD", body);
    }

    [Fact]
    public void GroupedCaseReadsItsColumnsFromTheSpoolerAndInsertFromSelectSendsNoRecordSet()
    {
        var grouped = string.Join("|", Body(Compile("SELECT c.name, SUM(CASE WHEN o.amount IS NULL THEN 1 ELSE 0 END) FROM customers c JOIN orders o ON o.customer = c.id GROUP BY c.name")));
        var insert = Body(Compile("INSERT INTO customers (id, name) SELECT o.id, 'x' FROM orders o"));

        // the operand of IS NULL is spooled, as the aggregation stage reads no cursor
        Assert.Matches(@"SpoolerCreate [^|]*Fields: [^|]*\[o\]\.\[amount\]", grouped);
        Assert.Matches(@"SpoolerGetField \S+ 2\|UnaryOperation IS NULL\|BranchIfFalse", grouped);
        Assert.Contains(insert, t => t.StartsWith("CursorInsert"));
        Assert.DoesNotContain(insert, t => t.StartsWith("RecordSet"));
    }

    [Fact]
    public void CodeAfterABlockCommentWithDashesOrAQuoteIsCompiled()
    {
        var body = Body(Compile("/* -- it's the note */\nPRINT 'a'"));

        Assert.Equal(new[] { "LoadString a", "Print" }, body.Take(2));
    }

    [Fact]
    public void SyntaxErrorNamesItsLine()
    {
        var e = Assert.Throws<ParserSyntaxErrorException>(() => Compile("DECLARE @a INT\nSET @a = 1 + * 2\nPRINT @a"));
        Assert.Equal(2, e.Location.LineNumber);
    }

    [Fact]
    public void IndexOfAUniqueKeyIsItsNumberAfterThePrimaryKey()
    {
        var table = new Table(new UnresolvedName("t"));
        table.AddConstraint(new PrimaryKeyConstraint("t_pk"));
        table.AddConstraint(new UniqueKeyConstraint("t_uk"));

        // the primary key is index 0, the first unique key index 1, as in Indexes
        Assert.Equal(new[] { 0, 1 }, table.Indexes.Select(table.IndexOf));
    }
}
