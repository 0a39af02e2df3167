/*
 * Lets schema tooling check for objects in a SQL Server database and create or alter them. Each
 * call opens its own SqlConnection from ConnectionString and disposes it when done, so no
 * connection or transaction is shared between calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Common.Data
{
    public class MsSqlSchemaHost : ISqlSchemaHost
    {
        public string ConnectionString { get; set; }

        public string ProductName { get { return "MSSQL"; } }

        public MsSqlSchemaHost(string cs)
        {
            ConnectionString = cs;
        }

        public IDbConnection GetConnection()
        {
            SqlConnection c = new SqlConnection(ConnectionString);
            c.Open();
            return c;
        }

        /// <summary>
        /// A flag test: true when sotype has no bits outside table, procedure, view and function,
        /// so table|view passes while adding any other flag fails.
        /// </summary>
        public bool IsSchemaObjectTypeSupported(SqlSchemaObjectType sotype)
        {
            const SqlSchemaObjectType SupportedTypes = SqlSchemaObjectType.table | SqlSchemaObjectType.procedure | SqlSchemaObjectType.view | SqlSchemaObjectType.function;
            return 0 == (sotype & ~SupportedTypes);
        }

        public bool IsSchemaObjectInstalled(SqlSchemaObjectType sotype, string name)
        {
            using (IDbConnection c = GetConnection())
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "select xtype from sysobjects where name = @name";
                    cmd.AddParameter("@name", name);
                    using (var r = cmd.ExecuteReader())
                    {
                        // Returns whether at least one sysobjects row carries that name.
                        return r.Read();
                    }
                }
            }
        }

        public void InstallSchemaObject(SqlSchemaObjectType sotype, string name, string sql, bool update)
        {
            // Tables can only be created, never altered, through this method.
            if (update && sotype == SqlSchemaObjectType.table)
            {
                throw new InvalidOperationException("E5135-06: cannot update table [" + name + "].");
            }
            // For a procedure named p with update false, this builds CREATE PROCEDURE, the quoted
            // name, then sql, so sql must hold what follows the name.
            sql = (update ? "ALTER" : "CREATE") + " " + sotype.ToString().ToUpper() + " " + name.SQLIDQuote() + " " + sql;
            using (IDbConnection c = GetConnection())
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void InstallUpgradeScript(string sql)
        {
            using (IDbConnection c = GetConnection())
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
