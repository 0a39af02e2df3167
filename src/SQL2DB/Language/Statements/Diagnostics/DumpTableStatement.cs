/*
 * Diagnostic statement that validates one table alias, then runs base validation. It emits a
 * DumpTable operation carrying the alias's underlying table together with the index given at
 * construction.
 */
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Statements;

namespace SQL2DB.Language.Statements.Diagnostics
{
    class DumpTableStatement : Statement
    {
        readonly ITableAlias _table;

        readonly int _index;

        public DumpTableStatement(ITableAlias table, int index)
        {
            this._table = table;
            this._index = index;
        }

        public override void Validate(ISQLResolutionContext nc)
        {
            nc.Validate(_table);
            base.Validate(nc);
        }

        public override void Emit(StatementContext context)
        {
            context.Emit(new DumpTable(_table.Table, _index));
        }
    }
}
