/*
 * Wraps one ADO.NET command together with the rules for who disposes it, its connection and any
 * transaction left open. A context built from a connection creates and owns its command, while one
 * built from a command owns it only when asked, and a copy shares the other's command and owns
 * nothing. Callers prepare text or a procedure, add parameters, then run through Command, and may
 * wrap the work in BeginTransaction and CommitTransaction. Disposing an owning context rolls back
 * whatever was not committed.
 */
using System;
using System.Data;
using System.Text;

namespace Common.Data
{
    public class DbCommandContext : IDisposable
    {
        public IDbCommand Command { get { return _cmd; } }

        /// <summary>
        /// Always owns the new command; the connection is disposed with the context only while
        /// closeondispose stays true.
        /// </summary>
        public DbCommandContext(IDbConnection c, bool closeondispose = true)
        {
            _c = c; _closeconnectionondispose = closeondispose;
            _cmd = _c.CreateCommand();
            _closecommandondispose = true;
        }

        /// <summary>
        /// Leaves the connection field null, so disposal never touches the command's connection.
        /// </summary>
        public DbCommandContext(IDbCommand cmd, bool closeondispose = false)
        {
            _cmd = cmd ?? throw new ArgumentNullException();
            _closecommandondispose = closeondispose;
        }

        /// <summary>
        /// Shares the other context's command without owning it, so disposing the copy neither
        /// rolls back nor disposes anything.
        /// </summary>
        public DbCommandContext(DbCommandContext other)
        {
            _cmd = other.Command;
            _closecommandondispose = false;
        }

        /// <summary>
        /// Renders the command text followed by one line per parameter, giving its name, DbType and
        /// a readable value, for logging.
        /// </summary>
        public string ToDebugString()
        {
            StringBuilder sb = new();
            sb.Append(_cmd.CommandText);
            foreach (IDataParameter p in _cmd.Parameters)
            {
                sb.AppendLine();
                object pv = p.Value;
                string t;

                if (pv is string s)
                {
                    const int MAXLEN = 64;
                    // Strings longer than 64 characters are cut, so a 100-character value shows
                    // its first 64 characters quoted, followed by " ...".
                    if (MAXLEN < s.Length)
                    {
                        t = s[..MAXLEN].Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...";
                    }
                    else
                    {
                        t = s.Quote(QuoteFormat.SingleQuoteEscapeDuplicate);
                    }
                    pv = t;
                }
                else if (pv is byte[] ba)
                {
                    t = "0x" + ba.ToHex(0, 32);
                    pv = t;
                }
                else if (pv is DateTime dtv)
                {
                    // default(DateTime) prints as NULL, matching AddDateTimeParameter, which
                    // stores that value as DBNull.
                    if (dtv != default(DateTime))
                    {
                        pv = dtv.ToString("O").Quote(QuoteFormat.SingleQuoteEscapeDuplicate);
                    }
                    else
                    {
                        pv = "NULL";
                    }
                }
                else if (pv == null || pv == System.DBNull.Value)
                {
                    pv = "NULL";
                }

                sb.AppendFormat("  @{0,-24} =  /* {1,-20} */ {2} ,", p.ParameterName, p.DbType, pv);
            }

            return sb.ToString();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                // A transaction still open at disposal is rolled back when this context owns the
                // command, so work is kept only after an explicit CommitTransaction; a shared copy
                // or a borrowed command leaves the owner's transaction alone.
                if (_closecommandondispose)
                {
                    RollbackTransaction();
                    _cmd?.Dispose();
                }
                if (_closeconnectionondispose)
                {
                    _c?.Dispose();
                }
            }
        }

        /// <summary>
        /// Starts a transaction only when the command has none, so repeated calls join the same
        /// one.
        /// </summary>
        public void BeginTransaction()
        {
            if (null == _cmd.Transaction)
            {
                _cmd.Transaction = _cmd.Connection.BeginTransaction();
            }
        }

        /// <summary>
        /// Clearing Transaction after Commit lets a later BeginTransaction start a fresh one.
        /// </summary>
        public void CommitTransaction()
        {
            if (null != _cmd.Transaction)
            {
                _cmd.Transaction.Commit();
                _cmd.Transaction = null;
            }
        }

        public void RollbackTransaction()
        {
            if (_cmd?.Transaction != null)
            {
                _cmd.Transaction.Rollback();
                _cmd.Transaction = null;
            }
        }

        /// <summary>
        /// Clearing parameters first lets one context run several statements in turn; add
        /// parameters only after this call.
        /// </summary>
        public void PrepareProcedure(string spname)
        {
            _cmd.Parameters.Clear();
            _cmd.CommandType = CommandType.StoredProcedure;
            _cmd.CommandText = spname;
        }

        public void PrepareSQL(string sql)
        {
            _cmd.Parameters.Clear();
            _cmd.CommandType = CommandType.Text;
            _cmd.CommandText = sql;
        }

        public IDbDataParameter AddParameter(string name, object value = null)
        {
            return _cmd.AddParameter(name, value);
        }

        /// <summary>
        /// A default DateTime is sent as DBNull; both branches set DateTime2 so the null still
        /// carries a date type.
        /// </summary>
        public IDbDataParameter AddDateTimeParameter(string name, DateTime value = default(DateTime))
        {
            IDbDataParameter p;
            if (value != default(DateTime))
            {
                p = _cmd.AddParameter(name, value);
                p.DbType = DbType.DateTime2;
            }
            else
            {
                p = _cmd.AddParameter(name, DBNull.Value);
                p.DbType = DbType.DateTime2;
            }

            return p;
        }

        /// <summary>
        /// Null when the context was built from a command, since no connection is owned then.
        /// </summary>
        private readonly IDbConnection _c;
        private readonly IDbCommand _cmd;
        private readonly bool _closeconnectionondispose;
        private readonly bool _closecommandondispose;
        private bool _disposed;
    }
}
