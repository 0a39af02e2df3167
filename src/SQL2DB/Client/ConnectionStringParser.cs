/*
 * Turns a semicolon-separated connection string into ConnectionParameters and gets a pooled
 * adapter for it. ParseDictionary splits the text into case-insensitive name/value pairs,
 * ParseParameters checks them and fills the parameters, and ParseConnectionString passes the
 * result to ConnectionPool. OpenConnection wraps that adapter in a VdbConnection that is already
 * open.
 */
using System;
using Common;
using System.Linq;
using System.Collections.Generic;
using SQL2DB.Interfaces;
using SQL2DB.BlockDevices;

namespace SQL2DB.Client
{
    /// <summary>
    /// Parses a VDB connection string and establish a connection.
    /// </summary>
    public class ConnectionStringParser
    {
        public ConnectionStringParser()
        {
        }

        /// <summary>
        /// Parts without "=" are ignored. In "a=b=c" only "b" is kept as the value. A repeated name
        /// keeps its last value.
        /// </summary>
        Dictionary<string, string> ParseDictionary(string cs)
        {
            var parts = cs.Split(';');
            // Names are matched ignoring case, so "data source" and "Data Source" are the same
            // element.
            var map = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var part in parts)
            {
                // Whitespace around each name and value is trimmed, so "Data Source = /x " maps to
                // "/x".
                var pair = part.Split('=').Select(p => p.Trim()).ToArray();
                if (pair.Length > 1)
                {
                    map[pair[0]] = pair[1];
                }
            }
            return map;
        }

        private ConnectionParameters ParseParameters(string cs)
        {
            var parameters = new ConnectionParameters();
            var keyvaluemap = ParseDictionary(cs);
            // A Server element of any kind, even with an empty value, ends parsing with
            // NotSupportedException.
            if (keyvaluemap.TryGetValue(ServerParameterName, out parameters.Server))
            {
                throw new NotSupportedException("E3075-09: SQL2DB remoting is not currently supported.");
            }

            // Data Source is the only required element; the others are left null by TryGetValue
            // when absent.
            if (!keyvaluemap.TryGetValue(DataSourceParameterName, out parameters.DirectoryPath))
            {
                throw new ArgumentException("E2302-02: SQL2DB connection string element " + DataSourceParameterName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " is required.");
            }

            keyvaluemap.TryGetValue(InitialCatalogParameterName, out parameters.InitialCatalog);
            keyvaluemap.TryGetValue(BlockDeviceDriverParameterName, out parameters.BlockDeviceDriver);
            keyvaluemap.TryGetValue(SecurityParameterName, out parameters.SecurityMethod);
            keyvaluemap.TryGetValue(KeyIdentifierParameterName, out parameters.SecurityKeyIdentifier);
            keyvaluemap.TryGetValue("Engine", out parameters.EngineSelection);
            // SchemaDLL is looked up by its property name and falls back to "default", so it is
            // never null.
            if (!keyvaluemap.TryGetValue(nameof(ConnectionParameters.SchemaDLL), out parameters.SchemaDLL))
            {
                parameters.SchemaDLL = "default";
            }

            return parameters;
        }

        public IDataEngineAdapter ParseConnectionString(string cs)
        {
            ConnectionParameters parm = ParseParameters(cs);
            // Identical strings share one pooled adapter, because the pool keys on the parsed
            // values.
            return ConnectionPool.Instance.GetAdapter(parm);
        }

        /// <summary>
        /// The returned connection wraps the pooled adapter directly, so its Close does not reset
        /// that adapter.
        /// </summary>
        public static VdbConnection OpenConnection(string cs)
        {
            var statement = new ConnectionStringParser().ParseConnectionString(cs);
            var c = new VdbConnection(statement);
            c.Open();

            return c;
        }

        #region Protocol Data
        public const string BlockDeviceDriverParameterName = "BlockDeviceDriver";
        public const string DataSourceParameterName = "Data Source";
        public const string InitialCatalogParameterName = "Initial Catalog";
        public const string ServerParameterName = "Server";
        public const string SecurityParameterName = "Security";
        public const string KeyIdentifierParameterName = "KeyID";
        #endregion
    }
}
