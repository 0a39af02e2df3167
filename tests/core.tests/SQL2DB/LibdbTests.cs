/*
 * Runs the SQL2DB engine through VdbConnection on a new temporary container file. Small helpers
 * open a connection, run a statement without results, or collect the rows of every result set as
 * pipe-joined strings. Several tests write data, unmount the catalog and open the file again. The
 * checks after reopening therefore see only what was written to the container. Dispose unmounts
 * before deleting the file.
 */
using System.Data;
using Common.Data;
using global::SQL2DB.BlockDevices;
using global::SQL2DB.Client;
using global::SQL2DB.Exceptions;
using global::SQL2DB;
using global::SQL2DB.PhysicalSchema;
using Xunit;

namespace core.tests.SQL2DB;

/// <summary>
/// The engine's containers are process-wide (BlockDeviceManager.Cleanup closes them all), so these
/// tests run apart from the others.
/// </summary>
[CollectionDefinition("SQL2DB engine", DisableParallelization = true)]
public class EngineCollection
{
}

/// <summary>
/// The SQL2DB engine on the libdb stand-in (stubs/libdb), through VdbConnection as the programs
/// open it, on a new container file per test.
/// </summary>
[Collection("SQL2DB engine")]
public class LibdbTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the Guid gives each test its own container
    /// file.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "libdb-" + Guid.NewGuid().ToString("N") + ".vdb");

    /// <summary>
    /// RID is the identity primary key and city and age accept NULL, so inserts may leave them out.
    /// </summary>
    private const string CreatePeople = "CREATE TABLE people (RID INT IDENTITY NOT NULL, name VARCHAR(20) NOT NULL, city VARCHAR(20) NULL, age INT NULL, CONSTRAINT people_PK PRIMARY KEY (RID))";

    public void Dispose()
    {
        // The container is closed first, so the file is no longer held open when it is deleted.
        Unmount();
        File.Delete(_file);
    }

    private VdbConnection Open()
    {
        var connection = new VdbConnection($"Data Source={_file};Initial Catalog=shop;BlockDeviceDriver=cs:");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Unmounts the catalog and closes the container, so the next open reads the files again.
    /// </summary>
    private static void Unmount()
    {
        ConnectionPool.Instance.Clear();
        BlockDeviceManager.Cleanup();
    }

    private static void Execute(IDbConnection connection, string sql)
    {
        using var db = new DbCommandContext(connection, false);
        db.PrepareSQL(sql);
        db.Command.ExecuteNonQuery();
    }

    /// <summary>
    /// The do-while over NextResult gathers the rows of all result sets in order, so a procedure's
    /// SELECT and a later SELECT land in one list; a NULL column is written as "NULL", and a row
    /// (ann, 31) becomes "ann|31".
    /// </summary>
    private static List<string> Rows(DbCommandContext db)
    {
        var rows = new List<string>();
        using var reader = db.Command.ExecuteReader();
        do
            while (reader.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "NULL" : reader.GetValue(i).ToString())));
        while (reader.NextResult());
        return rows;
    }

    private static List<string> Query(IDbConnection connection, string sql)
    {
        using var db = new DbCommandContext(connection, false);
        db.PrepareSQL(sql);
        return Rows(db);
    }

    [Fact]
    public void CreatedTableAndProcedureAreInTheSchemaReadAfterReopening()
    {
        using (var connection = Open())
        {
            Execute(connection, CreatePeople);
            Execute(connection, "CREATE PROCEDURE greet @who VARCHAR(20) AS PRINT 'hello ' + @who");
        }
        Unmount();

        using (var connection = Open())
        {
            var engine = (IDataEngineAdapter)connection.GetService(typeof(IDataEngineAdapter));
            Assert.NotNull(engine.GetProcedureCodelet("greet"));
            Assert.NotNull(engine.GenerateDynamicCode(null, "SELECT name FROM people", null));
            // The system tables are schema 0 with table ids 0 and 1; the user table people is
            // schema 1, table 0.
            Assert.Equal(new[] { "0|0|SYSTEM_TABLES", "0|1|SYSTEM_PROCEDURES", "1|0|people" }, Query(connection, "SELECT SchemaID, TableID, TableName FROM SYSTEM_TABLES"));
        }
    }

    [Fact]
    public void InsertedRowsAreFilteredOrderedAndGrouped()
    {
        using (var connection = Open())
        {
            Execute(connection, CreatePeople);
            using var db = new DbCommandContext(connection, false);
            // One command context is reused, so each pass prepares the statement again before
            // adding that row's parameters.
            foreach (var (name, city, age) in new[] { ("ann", "Bern", 30), ("ben", "Basel", 25), ("cid", "Bern", 41), ("dan", "Zug", 19) })
            {
                db.PrepareSQL("INSERT INTO people (name, city, age) VALUES (@name, @city, @age)");
                db.AddParameter("@name", name);
                db.AddParameter("@city", city);
                db.AddParameter("@age", age);
                db.Command.ExecuteNonQuery();
            }
            // Bern rows go from 30 to 31 and from 41 to 42; the delete then removes dan (19),
            // while ben (25) stays.
            Execute(connection, "UPDATE people SET age = age + 1 WHERE city = 'Bern'");
            Execute(connection, "DELETE FROM people WHERE age < 20");
        }
        Unmount();

        using (var connection = Open())
        {
            // Only cid (42) and ann (31) are over 26, and they are listed in descending order of
            // age; ben (25) is left out.
            Assert.Equal(new[] { "cid|42", "ann|31" }, Query(connection, "SELECT name, age FROM people WHERE age > 26 ORDER BY age DESC"));
            // Bern holds two rows, and 31 + 42 gives the sum 73; Basel holds ben alone with 25.
            Assert.Equal(new[] { "Basel|1|25", "Bern|2|73" }, Query(connection, "SELECT city, COUNT(*), SUM(age) FROM people GROUP BY city"));
        }
    }

    [Fact]
    public void StoredProcedureTakesParametersAndReturnsItsValue()
    {
        using var connection = Open();
        Execute(connection, CreatePeople);
        Execute(connection, "INSERT INTO people (name, age) VALUES ('ann', 30)");
        Execute(connection, "INSERT INTO people (name, age) VALUES ('ben', 50)");
        // @bonus defaults to 5 when it is not passed, and the procedure returns twice @min.
        Execute(connection, "CREATE PROCEDURE older @min INT, @bonus INT = 5 AS BEGIN SELECT name, age + @bonus FROM people WHERE age >= @min RETURN @min * 2 END");

        using (var db = new DbCommandContext(connection, false))
        {
            db.PrepareProcedure("older");
            db.AddParameter("@min", 40);
            // Only @min = 40 is passed, so just ben (50) qualifies, and the default bonus gives
            // 55.
            Assert.Equal(new[] { "ben|55" }, Rows(db));
        }
        // With @min 20 and @bonus 1, both rows qualify (30 + 1 and 50 + 1), and the return value
        // 20 * 2 = 40 comes out as the last result set.
        Assert.Equal(new[] { "ann|31", "ben|51", "40" }, Query(connection, "DECLARE @r INT EXECUTE @r = older 20, 1 SELECT @r"));
    }

    [Fact]
    public void BitColumnsAreRead()
    {
        using var connection = Open();
        Execute(connection, "CREATE TABLE flags (id INT NOT NULL, f BIT NULL, CONSTRAINT flags_PK PRIMARY KEY (id))");
        Execute(connection, "INSERT INTO flags (id, f) VALUES (1, 1)");
        Execute(connection, "INSERT INTO flags (id, f) VALUES (2, 0)");

        // BIT values are read back as booleans, which ToString renders as True and False.
        Assert.Equal(new[] { "1|True", "2|False" }, Query(connection, "SELECT id, f FROM flags"));
    }

    [Fact]
    public void WhereOnTheOuterTableOfALeftJoinFiltersTheJoinedRows()
    {
        using var connection = Open();
        Execute(connection, "CREATE TABLE a (aid INT NOT NULL, CONSTRAINT a_PK PRIMARY KEY (aid))");
        Execute(connection, "CREATE TABLE b (bid INT NOT NULL, aid INT NOT NULL, CONSTRAINT b_PK PRIMARY KEY (bid))");
        // Three INSERT statements run as one batch without separators.
        Execute(connection, "INSERT INTO a (aid) VALUES (1) INSERT INTO a (aid) VALUES (2) INSERT INTO b (bid, aid) VALUES (10, 1)");

        // The WHERE runs after the join: aid 2 has no match in b, so its bid is NULL, and b.bid =
        // 10 drops that row while IS NULL keeps only it.
        Assert.Equal(new[] { "1|10" }, Query(connection, "SELECT a.aid, b.bid FROM a LEFT JOIN b ON b.aid = a.aid WHERE b.bid = 10"));
        Assert.Equal(new[] { "2|NULL" }, Query(connection, "SELECT a.aid, b.bid FROM a LEFT JOIN b ON b.aid = a.aid WHERE b.bid IS NULL"));
    }

    [Fact]
    public void LibraryStatusCarriesThePlatformAndBitnessOfTheFile()
    {
        var status = LibraryInstaller.Status.Result;

        Assert.Equal(OperatingSystem.IsWindows() ? "Windows" : "Linux", status.Platform);
        // The test expects a 64-bit library on either platform.
        Assert.Equal(64, status.Bitness);
    }

    [Fact]
    public void RaisedErrorReachesTheCallerAsItsException()
    {
        using var connection = Open();
        Execute(connection, "CREATE PROCEDURE fail AS RAISERROR('failed', 16, 1)");

        var error = Assert.Throws<RaiseErrorException>(() => Execute(connection, "EXECUTE fail"));

        // RAISERROR with severity 16 reaches the caller as a RaiseErrorException whose status is
        // E_RAISERROR.
        Assert.Equal(DB_STATUS.E_RAISERROR, error.Status);
    }
}
