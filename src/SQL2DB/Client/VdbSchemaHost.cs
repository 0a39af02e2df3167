/*
 * Lets a schema installer check for and create tables and procedures in a VDB database. Each call
 * opens its own connection from the stored connection string, runs one command and disposes of
 * both. Existence is tested by querying system tables, and installation works by prefixing the
 * supplied body with a CREATE or ALTER header.
 */
namespace SQL2DB.Client;

using System;
using System.Data;

using Common;
using Common.Data;

using SQL2DB.Diagnostics;

public class VdbSchemaHost : ISqlSchemaHost {

    public SqlSchemaObjectType SupportedObjectTypes => SqlSchemaObjectType.table | SqlSchemaObjectType.procedure;

    protected string ConnectionString { get; }

    public string ProductName => "VDB";

    public VdbSchemaHost(string cs) {
        ConnectionString = cs;
    }

    protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(VdbSchemaHostTraceFlag));

    protected void Trace(bool condition, string message, params object[] data) {
        if (condition)
            Log.Create(LogSeverity.pimp)
                .WithHeader($"[{this,-30}] {message}").WithData(data).Submit();
    }

    public IDbConnection GetConnection() {
        var conn = new VdbConnection(ConnectionString);
        conn.Open();
        return conn;
    }

    public bool IsSchemaObjectTypeSupported(SqlSchemaObjectType sotype) {
        // Subset test on the flag bits: table, procedure or both pass, and any value with another
        // bit set fails.
        return sotype == (sotype & SupportedObjectTypes);
    }

    public bool IsSchemaObjectInstalled(SqlSchemaObjectType sotype, string name) {
        using var conn = GetConnection();
        using var cmd = conn.CreateCommand();

        // The name is bound as a parameter rather than spliced into the query text.
        cmd.AddParameter("@Name", name);

        bool result;
        if (sotype == SqlSchemaObjectType.table) {
            cmd.CommandText = "SELECT TableID FROM [SYSTEM_TABLES] WHERE TableName = @Name";
            using var rdr = cmd.ExecuteReader();
            // The object exists when the query yields at least one row.
            result = rdr.Read();
        } else if (sotype == SqlSchemaObjectType.procedure) {
            cmd.CommandText = "SELECT ProcedureID FROM [SYSTEM_PROCEDURES] WHERE ProcedureName = @Name";
            using var rdr = cmd.ExecuteReader();
            result = rdr.Read();
        } else {
            Log.Warning("[{0}] object {1} unsupported type {2} ignored.",
                this,
                name,
                sotype);
            // Unsupported types are logged and reported as installed, so they read as already
            // present rather than missing.
            result = true;
        }
        return result;
    }

    public void InstallSchemaObject(SqlSchemaObjectType sotype, string name, string sql, bool update) {
        string sqlhdr;
        if (update) {
            if (sotype == SqlSchemaObjectType.procedure)
                sqlhdr = "ALTER";
            else
                throw new NotSupportedException($"[VDB] object {sotype.ToString()} update not supported.");
        }
        else {
            sqlhdr = "CREATE";
        }
        // For an updated procedure named Foo, the header becomes ALTER PROCEDURE followed by the
        // quoted name, and the body follows after one space. Updating a table throws
        // NotSupportedException.
        sqlhdr += $" {sotype.ToString().ToUpper()} {name.SQLIDQuote()}";
        sql = $"{sqlhdr} {sql}";
        using (var conn = GetConnection())
        using (var cmd = conn.CreateCommand()) {
            Trace(Verbose, $"M4405-05: VDB schema install {sqlhdr.Quote()}:", sql);
            // The object name with .sql appended is passed to the command as its source file.
            if (cmd is VdbCommand p)
                p.SourceFileURI = name + ".sql";
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();

            Trace(Verbose, $"M3144-12: VDB schema object {sotype.ToString()} {name} installed:", sql);
        }
    }

    public void InstallUpgradeScript(string sql) {
        using (var conn = GetConnection())
        using (var cmd = conn.CreateCommand()) {
            Trace(Verbose, $"M5135-02: VDB schema install upgrade script:", sql);
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }
}
