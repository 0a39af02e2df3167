using System;
using System.Data;
using Common;
using Common.Data;
using SQL2DB.BlockDevices;
using SQL2DB.Engine;
using SQL2DB.Interfaces;
using SQL2DB.Op;
using SQL2DB.Op.Execute;
using SQL2DB.Parser;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using SQL2DB.Interop;

namespace SQL2DB.Client
{
    /// <summary>
    /// Defines a SQL database command for the SQL2DB embedded database.
    /// </summary>
    public class VdbCommand : IDbCommand, IDbCommandQueryPlan
    {
        readonly VdbConnection _connection;
        readonly VdbParameterCollection _parameters;
        /// <summary>
        /// Lazily opened logical connection that Dispose closes on the adapter.
        /// </summary>
        readonly Lazy<LogicalConnection> _lc;
        IDbTransaction _transaction;
        CommandType _commandtype;
        string _text;

        /// <summary>
        /// Compiled form of the command, rebuilt on first execution after text, type or a parameter
        /// value changes.
        /// </summary>
        Lazy<object> _prepared;

        object Command { get { return _prepared.Value; } }

        /// <summary>
        /// Gets and sets the text commands to run against the data source.
        /// </summary>
        public string CommandText
        {
            get { return _text; }

            set
            {
                _text = value;
                InvalidateCommand();
            }
        }

        /// <summary>
        /// Gets and sets the wait time before terminating the attempt to execute a command and generating an error.
        /// </summary>
        public int CommandTimeout { get; set; }

        /// <summary>
        /// Indicates or specifies how the CommandText property is to be interpreted.
        /// </summary>
        public CommandType CommandType
        {
            get { return _commandtype; }
            set
            {
                _commandtype = value;
                InvalidateCommand();
            }
        }

        /// <summary>
        /// Gets and sets the IDbConnection used by this instance of the IDbCommand.
        /// </summary>
        public IDbConnection Connection
        {
            get { return _connection; }
            // The connection is fixed at construction; reassigning it is refused.
            set { throw new InvalidOperationException(); }
        }

        public double DurationWarningThreshold { get { return 3.0; } }

        public bool EnableQueryPlan { get; set; }

        /// <summary>
        /// Null when no VdbTransaction is attached, so the statement then runs without a logical
        /// connection.
        /// </summary>
        internal LogicalConnection LC { get { return (_transaction as VdbTransaction)?.LC as LogicalConnection; } }

        /// <summary>
        /// Gets the IDataParameterCollection.
        /// </summary>
        public IDataParameterCollection Parameters { get { return _parameters; } }

        public string QueryPlanContentType { get { return "text/plain"; } }

        public string SourceFileURI { get; set; }

        IDataEngineAdapter Statement { get { return _connection.Statement; } }

        /// <summary>
        /// Gets and sets the IDbTransaction within which this IDbCommand object executes.
        /// </summary>
        public IDbTransaction Transaction
        {
            get { return _transaction; }
            set { SetTransaction(value); }
        }

        /// <summary>
        /// Gets and sets a value that specifies how query command results
        /// are applied to the DataRow when used by the Update method of
        /// the DbDataAdapter.
        /// </summary>
        public UpdateRowSource UpdatedRowSource
        {
            get { return UpdateRowSource.None; }
            set { }
        }

        /// <summary>
        /// Created the statement.
        /// </summary>
        internal VdbCommand(VdbConnection connection)
        {
            _connection = connection;
            _parameters = new VdbParameterCollection(this);
            _lc = new Lazy<LogicalConnection>(ValidateLC);
            // The setter already invalidates; the explicit call below leaves _prepared set
            // regardless.
            CommandType = CommandType.Text;
            InvalidateCommand();
        }

        protected bool ShowLengthyStatements = true;

        #region Diagnostics
        /// <summary>
        /// Toggle's global statement tracing.
        /// </summary>
        protected bool ShowAllStatements
        {
            get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.VdbClientCommandTraceFlag)); }
        }

        /// <summary>
        /// Toggle's verbose statement tracing.
        /// </summary>
        protected bool Verbose
        {
            get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.VdbClientVerboseTraceFlag)); }
        }

        /// <summary>
        /// Utility: trace emitter.
        /// </summary>
        /// <param name="message">trace message.</param>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(LogSeverity.debug)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(LogSeverity.warning)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }
        #endregion
        #region IDbCommand
        /// <summary>
        /// Creates a new instance of an IDbDataParameter object.
        /// </summary>
        public IDbDataParameter CreateParameter()
        {
            return new VdbParameter();
        }

        /// <summary>
        /// Executes an SQL statement against the Connection object of a .NET Framework data provider,
        /// and returns the number of rows affected.
        /// </summary>
        public int ExecuteNonQuery()
        {
            ExecutePrepared();
            // The engine result carries no affected-row count here, so this always reports -1.
            return -1;
        }

        /// <summary>
        /// Command behaviours are not supported.
        /// </summary>
        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            throw new NotSupportedException("E3144-06: VDB command behaviour not supported.");
        }

        /// <summary>
        /// Sends the CommandText to the Connection and builds an IDataReader.
        /// </summary>
        public IDataReader ExecuteReader()
        {
            return new VdbDataReader(ExecutePrepared());
        }

        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set
        /// returned by the query. Additional columns or rows are ignored.
        /// </summary>
        public object ExecuteScalar()
        {
            var result = ExecutePrepared();

            // Null means either no record set or an empty first set; a DBNull cell is returned as
            // is.
            if (!result.RecordSets.Any())
            {
                return null;
            }

            var rs = result.RecordSets.First();
            if (!rs.Any())
            {
                return null;
            }

            return rs.First()[0];
        }

        public void Cancel()
        {
            throw new NotSupportedException("E3144-07: VDB command cancellation was not supported.");
        }

        public void Prepare()
        {
            throw new NotSupportedException("E3144-08: VDB command preparation was not supported.");
        }

        /// <summary>
        /// Releases resources associated with this statement.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only closes a logical connection this command actually opened.
            if (_lc.IsValueCreated)
            {
                Statement.CloseConnection(_lc.Value);
            }
        }

        LogicalConnection ValidateLC()
        {
            return (LogicalConnection)Statement.OpenConnection();
        }
        #endregion
        #region Prepared Command
        void InvalidateCommand()
        {
            // Replacing the Lazy discards the old compiled form without building a new one until
            // it is needed.
            _prepared = new Lazy<object>(ValidateCommand);
        }

        object ValidateCommand()
        {
            object command;

            // Parameter values are captured when compiled, which is why a value change must
            // invalidate the command.
            var parameters = PrepareParameters();
            switch (CommandType)
            {
            case CommandType.StoredProcedure:
                command = PrepareStoredProcedureCommand(parameters);
                break;

            case CommandType.Text:
                command = PrepareCommandText(parameters);
                break;

            default:
                throw new ArgumentException("E2124-07: command type [" + CommandType.ToString() + "] was not supported.");
            }

            return command;
        }

        string _listing;

        public string ReadQueryPlan()
        {
            return _listing;
        }

        Instruction[] PrepareStoredProcedureCommand(IList<IParameterInfo> parameters)
        {
            var codelet = Statement.GetProcedureCodelet(CommandText);
            _listing = codelet.Listing;

            // The parameter set-up instructions run first, then one call whose argument count
            // equals the number of instructions before it.
            var sequence = VdbParameterApplicator.Apply(codelet, _parameters).ToList();
            sequence.Add(new ExecuteNoResult(CommandText, sequence.Count));
            return sequence.ToArray();
        }

        IDataEngineCodelet PrepareCommandText(IList<IParameterInfo> parameters)
        {
            var options = new SQLParserOptions()
            {
                EnableQueryPlan = EnableQueryPlan,
                SourceFileURI = SourceFileURI,
            };
            var codelet = Statement.GenerateDynamicCode(parameters, CommandText, options);
            _listing = codelet.Listing;

            return codelet;
        }

        List<IParameterInfo> PrepareParameters()
        {
            return
                (from IDbDataParameter p in _parameters
                 select InstructionFactory.CreateParameterInfo(p.ParameterName, p.Value)
                ).ToList();
        }
        #endregion
        #region Execution
        IDataEngineResult ExecutePrepared()
        {
            Exception known = null;
            IDataEngineResult result;
            var options = new EngineExecuteOptions();
            options.SourceFileURI = SourceFileURI;
            // Read per execution, so a transaction attached after compilation still applies.
            options.LogicalConnection = LC;

            var report = new Diagnostics.VdbCallReport(CommandType, CommandText);
            try
            {
                result = Statement.Execute(Command, options);

                if (result == null)
                {
                    throw new InvalidOperationException("E2503-13: database result not received.");
                }

                // Measured from creation of the report, so the time includes compilation triggered
                // by the first read of Command.
                var islengthy = report.Watch.Elapsed.TotalSeconds > DurationWarningThreshold;
                if (ShowAllStatements || (islengthy && ShowLengthyStatements))
                {
                    var header = CommandText;
                    // Only the first 49 characters go into the header; the full text goes in the
                    // data.
                    header = (49 < header.Length) ? header.Substring(0, 49) : header;
                    Log.Create(islengthy ? LogSeverity.warning : LogSeverity.debug)
                        .WithHeader("W2134-09: VDB catalog {2} command {0,-50} took {1:0.000000}s",
                            header, report.Watch.Elapsed.TotalSeconds,
                            ((Statement as IInProcessDataEngineAdapter)?.CatalogName))
                        .WithData(CommandText)
                        .Submit();
                }
            }
            catch(Exception x)
            {
                known = x;
                // Rethrows the same exception with its original stack, after recording it for the
                // report below.
                throw x.PreserveStackTrace();
            }
            finally
            {
                // Runs on success and failure alike, so every attempt is counted, with its
                // exception if any.
                report.Completed(known);
                _connection.ReportCall(report);
            }
            return result;
        }
        #endregion
        #region Transactions
        void SetTransaction(IDbTransaction argument)
        {
            // A transaction may be set once; it must be cleared with null before another can be
            // assigned.
            if (_transaction == null)
            {
                _transaction = argument;
            }
            else if (argument == null)
            {
                Warning(Verbose, "M4413-04: clearing transaction from statement.");
                _transaction = null;
            }
            else
            {
                throw new InvalidOperationException("E4406-11: transaction was already assigned.");
            }
        }
        #endregion
        internal void NotifyParameterValueChanged()
        {
            InvalidateCommand();
        }
    }
}
