/*
 * Wraps one engine transaction on a connection. Construction executes a begin statement at once,
 * which lazily opens a logical connection that every later statement reuses. Commit or rollback
 * executes a completion statement and then disposes, closing that logical connection. Disposing an
 * open transaction rolls it back first.
 */
namespace SQL2DB.Client;

using System.Data;
using System;
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Interfaces;
using SQL2DB.Op.Statements;

internal class VdbTransaction : IDbTransaction {

    private readonly VdbConnection _connection;
    /// <summary>
    /// Opened on first access to LC, and closed only in Dispose and only if it was ever created.
    /// </summary>
    private readonly Lazy<object> _lc;
    private bool _disposed;

    public IDbConnection Connection { get; }

    public IsolationLevel IsolationLevel => IsolationLevel.Unspecified;

    protected bool IsOpen { get; private set; }

    protected IDataEngineAdapter Statement => _connection.Statement;

    internal object LC => _lc.Value;

    public VdbTransaction(VdbConnection parent) {
        _connection = parent ?? throw new ArgumentNullException(nameof(parent));
        _lc = new Lazy<object>(ValidateLC);

        ExecuteStatement(new TransactionBegin());
        IsOpen = true;
    }

    protected bool Verbose
        => ClassTrace.IsTraceEnabled(typeof(VdbClientVerboseTraceFlag));

    protected void Trace(bool condition, string message, params object[] data) {
        if (condition)
            Log.Create(LogSeverity.highlight)
                .WithHeader($"[{this,-30}] {message}").WithData(data).Submit();
    }

    private object ValidateLC() {
        var result = Statement.OpenConnection();
        Trace(Verbose, $"M4410-14: using [{result}]");
        return result;
    }

    /// <summary>
    /// Rollback ends the transaction and re-enters Dispose, which closes the logical connection and
    /// sets _disposed. The outer call then skips the close.
    /// </summary>
    public void Dispose() {
        if (IsOpen)
            Rollback();
        if (!_disposed) {
            _disposed = true;
            if (_lc.IsValueCreated) {
                Trace(Verbose, $"M4410-15: close [{_lc.Value}]");
                Statement.CloseConnection(_lc.Value);

            }

        }
    }

    /// <summary>
    /// Commit on a finished transaction throws, whereas Rollback on one silently does nothing.
    /// </summary>
    public void Commit() {
        if (IsOpen)
            EndTransaction(true);
        else
            throw new InvalidOperationException("E4222-25: transaction is not currently open.");
    }

    public void Rollback() {
        if (IsOpen)
            EndTransaction(false);
    }

    private void ExecuteStatement(object argument) {
        Statement.Execute(argument, new EngineExecuteOptions() {
            LogicalConnection = LC
        });
    }
    /// <summary>
    /// IsOpen is cleared before Dispose so that Dispose does not roll back a second time.
    /// </summary>
    private void EndTransaction(bool commit) {
        ExecuteStatement(new TransactionComplete(commit));
        IsOpen = false;
        Dispose();
    }

}
