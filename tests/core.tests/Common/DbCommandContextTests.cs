/*
 * Checks how DbCommandContext handles the transaction of an IDbCommand. Contexts built from the
 * owning context or from the bare command are disposed without rolling back or replacing the
 * transaction. Disposing the owning context, built with true, rolls the transaction back. The
 * command is a DispatchProxy that only remembers its Transaction property.
 */
using System.Data;
using System.Reflection;
using Common.Data;
using Xunit;

namespace core.tests.Common;

public class DbCommandContextTests
{
    public class CommandProxy : DispatchProxy
    {
        private object _transaction;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // The setter stores its argument so later reads of Transaction return it. Every other
            // member, getter aside, returns null.
            if (method.Name == "set_Transaction") _transaction = args[0];
            return method.Name == "get_Transaction" ? _transaction : null;
        }
    }

    private sealed class Transaction : IDbTransaction
    {
        public bool RolledBack;
        public IDbConnection Connection => null;
        public IsolationLevel IsolationLevel => default;
        public void Commit() { }
        public void Rollback() => RolledBack = true;
        public void Dispose() { }
    }

    [Fact]
    public void DisposingASharedCopyOrABorrowedCommandKeepsTheOwnersTransaction()
    {
        var command = DispatchProxy.Create<IDbCommand, CommandProxy>();
        var transaction = new Transaction();
        command.Transaction = transaction;
        using (var owner = new DbCommandContext(command, true))
        {
            new DbCommandContext(owner).Dispose();
            new DbCommandContext(command).Dispose();
            Assert.False(transaction.RolledBack);
            Assert.Same(transaction, command.Transaction);
        }
        Assert.True(transaction.RolledBack);
    }
}
