/*
 * Supplies the syntax handler types for SQL statements as a lazily enumerated sequence of Type
 * objects rather than handler instances. The set is fixed at twenty-nine entries, from BREAK and
 * the schema and data statements through flow control, transactions and a few special commands,
 * and nothing here creates or configures a handler.
 */
using System;
using System.Collections.Generic;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Syntax;

namespace SQL2DB.Language
{
    class SQLSyntaxTypeSet
    {
        #region Public Methods

        /// <summary>
        /// Each enumeration runs the iterator again and yields the same types in the same order,
        /// starting with BreakSyntax. A syntax type that is not yielded here is not part of the
        /// set.
        /// </summary>
        public IEnumerable<Type> GetTypes()
        {
            yield return typeof(BreakSyntax);
            yield return typeof(CreateSchemaSyntax);
            yield return typeof(CreateTableSyntax);
            yield return typeof(CreateProcedureSyntax);
            yield return typeof(AlterProcedureSyntax);
            yield return typeof(AlterTableSyntax);
            yield return typeof(BeginSyntax);
            yield return typeof(DropTableSyntax);
            yield return typeof(InsertSyntax);
            yield return typeof(UpdateSyntax);
            yield return typeof(SelectSyntax);
            yield return typeof(DeleteSyntax);
            yield return typeof(ExecuteSyntax);
            yield return typeof(DeclareSyntax);
            yield return typeof(ReturnSyntax);
            yield return typeof(SetSyntax);
            yield return typeof(IfSyntax);
            yield return typeof(WhileSyntax);
            yield return typeof(PrintSyntax);
            yield return typeof(BeginTransactionSyntax);
            yield return typeof(CommitTransactionSyntax);
            yield return typeof(RollbackTransactionSyntax);
            yield return typeof(CreateDatabaseSyntax);
            yield return typeof(DumpTableSyntax);
            yield return typeof(GotoSyntax);
            yield return typeof(RaiserrorSyntax);
            yield return typeof(DbccSyntax);
            yield return typeof(Vmsd0ProcedureSyntax);
            yield return typeof(Vmls1LockSelectSyntax);
        }

        #endregion
    }
}
