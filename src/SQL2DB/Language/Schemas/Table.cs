/*
 * A table definition built by adding columns and constraints and then validated inside a schema.
 * Columns are kept in a name map for lookup and in a list for order, and are numbered from 1 in
 * the order they are added. The primary key is index number 0 and unique keys follow from 1,
 * matching their order in Indexes. Validate records the parent context used for table lookups and
 * derives a primary key from a single inline column when none was declared. It then validates each
 * index and allows at most one identity column. Foreign keys are accepted but not stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using SQL2DB.Exceptions;
using SQL2DB.Diagnostics;
using SQL2DB.Language.Constraints;
using SQL2DB.Language.Queries;
using SQL2DB.Extensions;

using Common;

namespace SQL2DB.Language.Schemas
{
    internal class Table : SchemaElement, ITableDefinition, ICatalogSchemaObject, ICatalogObject, ISQLResolutionContext, ISQLResolutionElement, ISQLColumnResolutionContext, ISQLRewriteElement, ISQLContainer
    {
        #region Fields

        private PrimaryKeyConstraint? _primarykey;
        private readonly List<UniqueKeyConstraint> _uniquekeys = new();
        /// <summary>
        /// The default comparer is case-sensitive, so "Id" and "ID" are separate columns and
        /// lookups must match case.
        /// </summary>
        private readonly Dictionary<string, ColumnDefinition> _columnmap = new();
        /// <summary>
        /// Keeps declaration order; a column's ColumnId is its position in this list plus one.
        /// </summary>
        private readonly List<ColumnDefinition> _columnlist = new();

        /// <summary>
        /// Set by Validate; GetTable delegates through it.
        /// </summary>
        private ISQLResolutionContext? _parentnc;

        #endregion

        #region Properties

        public string QualifiedName
        {
            get
            {
                // Each part goes through SQLIDQuote, and (noschema) stands in for the schema part
                // when none is set.
                return (this.Schema == null? "(noschema)": this.Schema.Name).SQLIDQuote() + "." + this.Name.SQLIDQuote();
            }
        }

        public IQualifiedName TableName { get; private set; }

        public IReadOnlyList<ColumnDefinition> Columns
        {
            get { return _columnlist; }
        }

        public IConstraint? PrimaryKey
        {
            get { return _primarykey; }
        }

        public IEnumerable<UniqueKeyConstraint> UniqueKeys
        {
            get { return _uniquekeys; }
        }

        public IEnumerable<IConstraint> Indexes
        {
            get
            {
                // The primary key comes first, then unique keys in the order they were added, so
                // each position here equals the number IndexOf returns.
                var primarykey = this.PrimaryKey;
                var uniquekeys = this.UniqueKeys;

                if (primarykey != null)
                {
                    yield return primarykey;
                }

                foreach (IConstraint ck in uniquekeys)
                {
                    yield return ck;
                }
            }
        }
        
        public bool HasIdentity
        {
            get { return this.Columns.Any(c => c.IsIdentity); }
        }

        public bool HasImageData
        {
            get { return this.Columns.Any(c => c.BucketDataType.IsImage); }
        }

        public int IdentityColumnID
        {
            get
            {
                // Returns the first identity column's ID, or -1 when there is none.
                ColumnDefinition? identity = this.Columns.Where(c => c.IsIdentity).FirstOrDefault();
                if (identity != null)
                {
                    return identity.ColumnId;
                }

                return -1;
            }
        }

        /// <summary>
        /// When true, Validate only records the parent context and skips every check.
        /// </summary>
        public bool ForAlter { get; set; }

        #endregion Properties

        public Table(IQualifiedName tablename, int id = -1) 
            : base(tablename.TableName)
        {
            // A non-negative ID given here is treated by Schema.AddTable as the table's preset
            // number; the default -1 lets the schema choose one.
            this.ID = id; 
            this.TableName = tablename;
        }

        public override string ToString()
        {
            return this.QualifiedName;
        }

        public void AddColumn(ColumnDefinition column)
        {
            // Duplicate names throw, and the check is case-sensitive.
            if (_columnmap.ContainsKey(column.Name))
            {
                throw new Exception("E4215-10: column " + column.Name.SQLIDQuote() + " already exists in table " + this.Name.SQLIDQuote() + ".");
            }

            column.Table = this;
            // The first column gets 1, the second gets 2, and so on; nothing is renumbered.
            column.ColumnId = this.Columns.Count + 1;
            _columnmap[column.Name] = column;
            _columnlist.Add(column);
        }

        public void AddConstraint(Constraint constraint)
        {
            if (constraint is PrimaryKeyConstraint pricon)
            {
                if (_primarykey != null)
                {
                    throw new Exception("SQL016: primary key is already defined.");
                }

                // The primary key always takes index number 0, and a second primary key throws.
                constraint.AddToTable(this, 0);
                _primarykey = pricon;
            }
            else if (constraint is UniqueKeyConstraint uniquecon)
            {
                // The first unique key gets 1, the second gets 2, matching IndexOf.
                constraint.AddToTable(this, _uniquekeys.Count + 1);
                _uniquekeys.Add(uniquecon);
            }
            else if (constraint is ForeignKeyConstraint)
            {
                // foreign keys are being ignored at this point.
                if (Common.ClassTrace.IsTraceEnabled(typeof(UnsupportedWarningsTraceFlag)))
                {
                    Common.Log.Warning("SQL W2033-03: constraint [{0}] not supported, ignored.", constraint);
                }
            }
            else
            {
                // Any other constraint type is rejected.
                throw new NotImplementedException();
            }
        }

        public IColumnDefinition? GetColumn(object argument)
        {
            string? columnname;

            if (argument is string c1)
            {
                columnname = c1;
            }
            else if (argument is IColumnName c2)
            {
                columnname = c2.Name;
            }
            else
            {
                // Only strings and IColumnName values are accepted as column keys.
                throw new ArgumentException();
            }

            // An unknown name returns null instead of throwing.
            _columnmap.TryGetValue(columnname, out ColumnDefinition? cd);
            return cd;
        }

        public IEnumerable<IColumnDefinition> GetColumns(IEnumerable<object> names)
        {
            // Evaluated lazily, with one entry per input name in input order; unknown names give
            // null entries.
            return names.Select<object, IColumnDefinition?>(n => this.GetColumn(n))!;
        }

        /// <summary>
        /// Any argument that is not the primary key is cast to UniqueKeyConstraint, so other types
        /// throw. A missing unique key gives -1; otherwise the result is the number passed to
        /// AddToTable, which is also the position in Indexes: 0 for the primary key, unique keys
        /// from 1.
        /// </summary>
        public int IndexOf(object c)
        {
            if (c == this.PrimaryKey)
            {
                return 0;
            }

            int position = _uniquekeys.IndexOf((UniqueKeyConstraint)c);
            return position < 0 ? -1 : position + 1;
        }

        #region ITableDefinition

        /// <summary>
        /// for the catalog interface, no index.
        /// </summary>
        IEnumerable<IColumnDefinition> ITableDefinition.Columns
        {
            get { return this.Columns; }
        }

        #endregion

        #region Bucket overrides

        public override void Validate(ISQLResolutionContext nc)
        {
            _parentnc = nc;

            // Tables marked for alter skip the primary key, index and identity checks.
            if (ForAlter)
            {
                return;
            }

            // add inline primary key if present.
            if (_primarykey == null)
            {
                // Inline PRIMARY KEY flags on columns are used only when no constraint was
                // declared, and exactly one such column is required.
                var inlineprimarykey = _columnlist.Where(c => c.IsInlinePrimaryKey);
                int count = inlineprimarykey.Count();

                if (count == 0)
                {
                    // With neither a declared nor an inline key, validation fails, because a
                    // primary key is mandatory.
                    throw new PrimaryKeyRequiredException(this);
                }

                if (count > 1)
                {
                    throw new SchemaException(DB_STATUS.E_BAD_SCHEMA, "E5135-09: multiple PRIMARY KEY inline definitions.");
                }

                ColumnDefinition cd = inlineprimarykey.First();
                // The derived constraint is named after the table, so table Orders gets
                // Orders_InlinePK, and it takes index number 0 like a declared key.
                _primarykey = new PrimaryKeyConstraint(this.Name + "_InlinePK");
                _primarykey.AddObject(new ColumnName(cd.Name));
                _primarykey.AddToTable(this, 0);
            }

            // Indexes now include any derived key, and each one resolves against the parent
            // context rather than this table.
            foreach (ISQLResolutionElement ir in this.Indexes.OfType<ISQLResolutionElement>())
            {
                ir.Validate(nc);
            }

            // Checked last, so key errors are reported before identity errors.
            if (this._columnlist.Where(c => c.IsIdentity).Count() > 1)
            {
                throw new SchemaException(DB_STATUS.E_BAD_SCHEMA, "E4215-09: only one IDENTITY column is allowed per table.");
            }
        }
        #endregion

        #region ISQLResolutionContext (downstream)

        public ITableDefinition? GetTable(object tablename)
        {
            // Table lookups pass straight to the parent, so this works only after Validate.
            return _parentnc!.GetTable(tablename);
        }

        IColumn? ISQLColumnResolutionContext.GetColumn(object columnname)
        {
            return this.GetColumn(columnname);
        }

        #endregion

        #region ISQLLoader

        public void AddObject(object argument)
        {
            // Columns and constraints are the only objects a table takes; anything else throws.
            if (argument is ColumnDefinition c1)
            {
                AddColumn(c1);
            }
            else if (argument is Constraint c2)
            {
                AddConstraint(c2);
            }
            else
            {
                throw new ArgumentException();
            }
        }
        #endregion ISQLLoader

        /// <summary>
        /// Volatile code to make this class interchangeable with the read result.
        /// </summary>
        public override void GetReparseableString(IRewriteContext sb)
        {
            // Writes a CREATE TABLE with one line per column: the name padded to 30 characters,
            // the data type, an optional identity, and null or not null. Constraints are not
            // written.
            sb.Write("CREATE TABLE " + this.Name);
            sb.AppendLine();
            sb.Write("(");
            sb.Indent();
            sb.AppendLine();

            foreach (IColumnDefinition column in this.Columns)
            {
                // PadRight only aligns names; names longer than 30 characters are kept whole.
                sb.Write(column.Name.PadRight(30));
                sb.Write(" ");
                sb.Write(column.DataType);
                if (column.IsIdentity)
                {
                    sb.Write(" identity");
                }
                sb.Write(column.IsNullable ? " null" : " not null");
                sb.AppendLine();
            }

            sb.Unindent();

            sb.Write(")");
        }
    }
}
