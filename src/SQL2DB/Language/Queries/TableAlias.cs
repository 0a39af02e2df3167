/*
 * One use of a table in a query, with an optional alias name. Validate resolves the table once and
 * registers a table lock on the enclosing procedure: shared for SELECT and exclusive for any other
 * action. Column lookups create QueryColumn objects on first use and cache them by name. For outer
 * joins it records the outer flag and the aliases it depends on, and CanSelect stays false until
 * all of those have been selected.
 */
namespace SQL2DB.Language.Queries;

using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Abstract;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.QueryPlanning;
using SQL2DB.Language.Procedures;
using SQL2DB.PhysicalSchema;

internal class TableAlias
    : Bucket
    , ITableAlias
    , ISQLResolutionElement
    , ISQLResolutionContext
    , ISQLColumnResolutionContext
    , ILockRequest
{
    public int ID { get; }
    private readonly object? _tablename;
    public ITableDefinition? Table => this._table;
    public TableAction Action { get; }
    /// <summary>
    /// With no dependencies this is true, because All is true on an empty set.
    /// </summary>
    public bool CanSelect => DependOnTables.All(t => t.IsSelected);
    public string Name
    {
        // Returns the alias when one is set; otherwise the table name is used, which needs the
        // table resolved by Validate.
        get => this._alias ?? Table.Name;
        set => this._alias = value;
    }
    public JoinType JoinType { get; private set; }
    public bool IsSelected { get; private set; } = false;
    public bool IsOuter => JoinType.HasFlag(JoinType.Outer);
    private List<ISearchArgument>? _sarglist;
    private Dictionary<string, QueryColumn>? _querycolumns;
    public bool HasAlias => this._alias != null;
    public bool IsKeyUpdate { get; set; } = false;
    public bool RequireSpooler { get; set; } = false;
    private ITableDefinition? _table;
    private object? _origin;
    private string? _alias;
    private readonly HashSet<ITableAlias> _dependontables = new HashSet<ITableAlias>();
    public double EstimatedRowCount => Math.Exp(1);
    public IReadOnlyCollection<ITableAlias> DependOnTables => this._dependontables;
    public object? Origin => this._origin;

    public TableAlias(object? tablename, TableAction action = TableAction.SELECT)
    {
        // A static counter incremented atomically, so IDs are unique within the process and start
        // at 1.
        this.ID = Interlocked.Increment(ref _seed);
        this._tablename = tablename;
        this._sarglist = new List<ISearchArgument>();
        this._querycolumns = new Dictionary<string, QueryColumn>();
        // The query table is created on first use and then reused.
        this._querytable = new(() => new QueryTable(this));
        this.Action = action;
    }

    public override string ToString()
        => this._table is null
            ? $"TableAlias({(this._alias is null ? null : this._alias + ": ")}unresolved: {this._tablename})"
            : GetReparseableString();

    private readonly Lazy<IQueryTable> _querytable;

    public IQueryTable GetQueryTable()
        => this._querytable.Value;

    public IQueryColumn? GetQueryColumn(object? argument, bool throwif = true)
    {
        string columnstring;
        // Accepts a column reference, a column definition, a column name or a plain string; all
        // other argument types throw.
        if (argument is ColumnReference column1)
            columnstring = column1.Name;
        else if (argument is IColumnDefinition column2)
            columnstring = column2.Name;
        else if (argument is ColumnName column3)
            columnstring = column3.Name;
        else if (argument is string columnname)
            columnstring = columnname;
        else
            throw new NotSupportedException($"E4218-20: column lookup argument [{argument}] was not accepted.");
        QueryColumn? querycolumn;
        // The cache is keyed by the exact string, so each name gets one QueryColumn per alias and
        // repeated lookups return that same object.
        if (this._querycolumns.TryGetValue(columnstring, out querycolumn) == false)
        {
            var columndef = this.Table.GetColumn(columnstring);
            if (columndef is not null)
            {
                querycolumn = new QueryColumn(this, columndef);
                this._querycolumns.Add(columnstring, querycolumn);
            }
            else if (throwif)
            {
                throw new ObjectNotFoundException($"E4208-06: column {columnstring.Quote()} not found on table [{Table.Name}].");
            }
            else
            {
                // When the column is missing and throwif is false, the result is null and nothing
                // is cached.
                querycolumn = default;
            }
        }
        return querycolumn;
    }

    public void SetOrigin(object origin)
        => this._origin ??= origin;

    public void SetSelected()
    {
        // Selecting twice fails the runtime check with code E4198-21.
        RuntimeChecking.Check(IsSelected == false, "E4198-21: table can be selected only once.");
        IsSelected = true;
    }

    public void SetJoinType(JoinType jointype)
        => JoinType = jointype & JoinType.Outer;

    public void SetDependOn(IEnumerable<ITableAlias> aliases)
    {
        // Dependencies add up across calls, and duplicates collapse in the set.
        foreach (var t in aliases)
            this._dependontables.Add(t);
    }

    // ILockRequest
    LOCK_TYPE ILockRequest.LockType => LOCK_TYPE.LockTable;
    LOCK_MODE ILockRequest.LockMode => Action == TableAction.SELECT ? LOCK_MODE.LockShared : LOCK_MODE.LockExclusive;
    int ILockRequest.SchemaID => Table.Schema.ID;
    int ILockRequest.TableID => Table.ID;
    public bool MatchName(string name)
        => string.Compare(name, Name, ignoreCase: true) == 0;

    public override void GetReparseableString(IRewriteContext sb)
    {
        sb.Write(this.Table.Name.SQLIDQuote());
        if (HasAlias)
        {
            sb.Write(" AS ");
            sb.Write(this._alias!.SQLIDQuote());
        }
    }

    public override void Validate(ISQLResolutionContext nc)
    {
        // The table is resolved and its lock registered only once, so validating again does
        // nothing.
        if (this._table == null)
        {
            this._table = nc.GetTable(this._tablename);

            Procedure? proc = nc.GetProcedure() as Procedure;
            if (proc is not null)
            {
                proc.RegisterLocks(this);
            }
            else
                throw new NotSupportedException($"E4415-03: cannot resolve in [{nc}].");
        }
    }

    private static int _seed = 0;

    /// <summary>
    /// The throwing lookup either returns a column or raises ObjectNotFoundException.
    /// </summary>
    public IColumn GetColumn(object? columnname)
        => GetQueryColumn(columnname, true)!;


}
