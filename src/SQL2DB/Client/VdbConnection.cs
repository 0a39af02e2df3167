/*
 * Exposes a data engine adapter as an IDbConnection. The adapter is either passed to the
 * constructor or, on first use, obtained through ConnectionStringParser from the shared
 * ConnectionPool. Statement creates it lazily, so Open, GetService and command execution all
 * trigger that lookup. Close only forgets adapters obtained from the connection string, and the
 * next use parses the string again.
 */
using System;
using System.Data;
using Common;

namespace SQL2DB.Client
{
    public sealed class VdbConnection : IDbConnection, IServiceProvider
    {
        public string ConnectionString { get; set; }

        public int ConnectionTimeout { get; set; }

        public string Database { get; set; }

        /// <summary>
        /// Set only by the adapter constructor; a shared adapter is never released by Close.
        /// </summary>
        readonly IDataEngineAdapter _cshared;
        /// <summary>
        /// Reset by Close, which is why it is not readonly.
        /// </summary>
        Lazy<IDataEngineAdapter> _adapter;
        /// <summary>
        /// Non-null only after an adapter came from the connection string, which is the only case
        /// in which Close does any work.
        /// </summary>
        IDataEngineAdapter _ccreated;
        internal IDataEngineAdapter Statement
        {
            get { return _adapter.Value; }
        }

        public VdbConnection()
        {
            // ConnectionString may be set after construction, since it is not read until Statement
            // is first used.
            _adapter = new Lazy<IDataEngineAdapter>(() => CreateAdapter());
        }

        public VdbConnection(IDataEngineAdapter adapter)
        {
            _cshared = adapter;
            // With a null adapter argument this falls back to parsing ConnectionString, like the
            // parameterless constructor.
            _adapter = new Lazy<IDataEngineAdapter>(()=>_cshared ?? CreateAdapter());
        }

        public VdbConnection(string connectionstring) : this()
        {
            ConnectionString = connectionstring;
        }

        bool Verbose { get { return ClassTrace.IsTraceEnabled(GetType()); } }

        void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        IDataEngineAdapter CreateAdapter()
        {
            // Recording the adapter in _ccreated is what lets Close tell it apart from one passed
            // in.
            _ccreated = new ConnectionStringParser().ParseConnectionString(ConnectionString);
            Trace(Verbose, $"M4273-15: VDB using adapter [{_ccreated?.ToString()}].");
            return _ccreated;
        }

        public IDbTransaction BeginTransaction(IsolationLevel il)
        {
            // Both overloads build the same transaction; il is not passed on.
            return new VdbTransaction(this);
        }

        public IDbTransaction BeginTransaction()
        {
            return new VdbTransaction(this);
        }

        public void ChangeDatabase(string databaseName)
        {
            throw new NotImplementedException();
        }

        public IDbCommand CreateCommand()
        {
            return new VdbCommand(this);
        }

        public void Open()
        {
            // The adapter is shared through the pool, so it may already be open for another
            // connection, and Open is then skipped.
            if (!Statement.IsOpen)
            {
                Trace(Verbose, "M4273-15: VDB open ...");
                Statement.Open();
            }
        }

        public void Close()
        {
            // A connection built on a passed-in adapter, or never used, has nothing to release
            // here.
            if (_ccreated != null)
            {
                Trace(Verbose, "M4273-15: VDB close.");
                ConnectionPool.Instance.ReleaseAdapter(_ccreated);
                _ccreated = null;
                // A fresh Lazy makes the next Statement read parse ConnectionString again, which
                // picks up a changed string.
                _adapter = new Lazy<IDataEngineAdapter>(() => _cshared ?? CreateAdapter());
            }
        }

        public ConnectionState State
        {
            get { return GetConnectionState(); }
        }

        public DataTable GetSchema()
        {
            throw new NotImplementedException("E4460-14: TODO: VdbConnection.GetSchema");
        }

        public void Dispose()
        {
            Close();
        }

        public object GetService(Type stype)
        {
            // Any type this connection can be assigned to, such as IDbConnection, returns the
            // connection itself.
            if (stype.IsAssignableFrom(GetType()))
            {
                return this;
            }
            else if (stype == typeof(IDataEngineAdapter))
            {
                return Statement;
            }
            return null;
        }

        internal void ReportCall(Diagnostics.VdbCallReport report)
        {
            Diagnostics.VdbStatisticsCollector.Instance.ReportCall(report);
        }

        ConnectionState GetConnectionState()
        {
            // Reads Statement only if the adapter exists, so asking for the state never creates
            // one; an uncreated adapter counts as Closed.
            return (_adapter.IsValueCreated)
                ? (Statement.IsOpen ? ConnectionState.Open : ConnectionState.Closed)
                : ConnectionState.Closed;
        }
    }
}
