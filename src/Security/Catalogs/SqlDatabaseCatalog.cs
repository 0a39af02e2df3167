/*
 * Stores catalog records as BER-encoded rows through stored procedures. Every operation opens a
 * connection, builds a procedure command that already carries this catalog's label, runs it and
 * disposes it, so no connection outlives a single call. Reading turns each row back into a record,
 * updating encodes one record before writing it, and deleting needs only the key id.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Common;
using Common.Data;
using Security.Catalogs.Abstract;
using Security.Interfaces.Catalogs;
using Security.Serialization;
using global::Serialization.BER;

namespace Security.Catalogs
{
    /// <summary>
    /// Catalog kept in an MS SQL database through the key-store procedures: KEYSTORE_READ
    /// (@Label) returns the records of a label, one encoded record per row in column Data;
    /// KEYSTORE_WRITE (@Label, @KeyID, @Data) inserts or replaces one; KEYSTORE_DELETE (@Label,
    /// @KeyID) removes one. Each call is committed on its own, so Commit has nothing to do.
    /// </summary>
    internal class SqlDatabaseCatalog : Catalog
    {
        /// <summary>
        /// _factory and _connectionstring are alternatives set by the two constructors; Prepare
        /// uses the factory whenever one was given.
        /// </summary>
        private readonly IDbConnectionFactory _factory;
        private readonly string _connectionstring;
        private readonly string _label;

        public SqlDatabaseCatalog(IDbConnectionFactory factory, string label)
        {
            _factory = factory;
            _label = label;
        }

        public SqlDatabaseCatalog(string connectionstring, string label)
        {
            _connectionstring = connectionstring;
            _label = label;
        }

        public override string ToString()
        {
            return GetType().Name + "(" + _label + ")";
        }

        private DbCommandContext Prepare(string procedure)
        {
            // With the string constructor a new SqlConnection is made on each call; a factory
            // connection may already be open, which is why the state is checked before Open.
            IDbConnection connection = _factory != null ? _factory.GetConnection() : new SqlConnection(_connectionstring);
            if (connection.State != ConnectionState.Open)
                connection.Open();
            var context = new DbCommandContext(connection, true);
            context.PrepareProcedure(procedure);
            context.AddParameter("@Label", _label);
            return context;
        }

        public override IEnumerable<CatalogKeyRecord> Read()
        {
            var records = new List<CatalogKeyRecord>();
            var serializer = new CatalogRecordSerializer();
            using (var context = Prepare("KEYSTORE_READ"))
            using (var reader = context.Command.ExecuteReader())
            {
                // The Data column's ordinal is looked up once before the loop. Each row's bytes
                // are then read as BER, the outer SEQUENCE is entered, and the serializer reads
                // the record from inside it.
                int data = reader.GetOrdinal("Data");
                while (reader.Read())
                {
                    var ber = new BERReader((byte[])reader.GetValue(data));
                    ber.ReadStartSequence();
                    records.Add(serializer.Deserialize(ber));
                }
            }
            return records;
        }

        public override void Update(CatalogKeyRecord record)
        {
            // The record is encoded before Prepare runs, so a serializer failure never opens a
            // connection.
            var writer = new BERWriter();
            new CatalogRecordSerializer().Serialize(record, writer);
            using (var context = Prepare("KEYSTORE_WRITE"))
            {
                context.AddParameter("@KeyID", record.KeyID);
                context.AddParameter("@Data", writer.Data);
                context.Command.ExecuteNonQuery();
            }
        }

        public override void Delete(byte[] keyid)
        {
            using (var context = Prepare("KEYSTORE_DELETE"))
            {
                context.AddParameter("@KeyID", keyid);
                context.Command.ExecuteNonQuery();
            }
        }

        public override void Commit()
        {
        }
    }
}
