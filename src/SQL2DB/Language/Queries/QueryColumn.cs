/*
 * A column reached through a table alias in a query. Reading it emits a field fetch from the
 * cursor bound to that alias. It can also carry a static constant (another column, a literal or a
 * variable reference) set elsewhere, and it counts as constant when it has one or when its alias
 * has already been selected.
 */
namespace SQL2DB.Language.Queries;

using SQL2DB.LogicalSchema;
using Common;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Expressions;
using SQL2DB.Language.Procedures;
using SQL2DB.Op.Cursor;

internal class QueryColumn
    : Bucket
    , IQueryColumn
    , IColumn
    , IGenerateCode
    , INamedValue
{
    public ITableAlias Alias { get; }
    /// <summary>
    /// The table comes from the alias, so two aliases of one table both report that table.
    /// </summary>
    ITableDefinition IColumn.Table => Alias.Table;
    public IColumnDefinition Definition { get; }

    public string Name => Definition.Name;
    public object? StaticConstant { get; private set; }

    public QueryColumn(ITableAlias table, IColumnDefinition column)
    {
        this.Alias = table ?? throw new ArgumentNullException(nameof(table));
        this.Definition = column ?? throw new ArgumentNullException(nameof(column));
    }

    public override string ToString()
        => GetReparseableString();

    public void SetConstant(object constant)
    {
        if (constant is null)
            throw new ArgumentNullException(nameof(constant));
        // The assignment is logged before the type check, so rejected values show up in the log
        // too.
        Log.Restraint("[{0,-30}] R4198-20: SetConstant := [{1}]", this, constant);
        // Only a QueryColumn, a Constant or a VariableReference is accepted; anything else throws.
        if (constant is not QueryColumn && constant is not Constant
            && constant is not VariableReference)
            throw new Exception($"expected constant, got {constant}.");
        this.StaticConstant = constant;
    }

    // CellContent implementations.
    public override IDataType GetDataType()
        => Definition.DataType;

    public override void GetReparseableString(IRewriteContext sb)
    {
        // Written as alias.column, each part quoted, using the alias name rather than the table
        // name.
        sb.Append(Alias.Name.SQLIDQuote());
        sb.Append(".");
        sb.Append(this.Name.SQLIDQuote());
    }
    // ICellContent Implmentation ends here.

    // IColumn Implementation
    public bool IsSameColumn(IColumn other)
    {
        // Compares the table and the name with case-sensitive string equality, so the same column
        // seen through two aliases of one table counts as the same.
        if (this.Alias.Table != other.Table)
            return false;
        if (this.Name.Equals(other.Name) == false)
            return false;
        return true;
    }

    public void Emit(StatementContext context)
    {
        // The alias must have a cursor in this context before the column is emitted.
        var cursor = context.GetCursor(this.Alias);
        context.Emit(new CursorGetField(cursor, this.Definition));
    }

    /// <summary>
    /// A column of an alias that is already selected counts as constant.
    /// </summary>
    protected override bool GetIsConstant()
        => this.StaticConstant is not null || Alias.IsSelected == true;
}
