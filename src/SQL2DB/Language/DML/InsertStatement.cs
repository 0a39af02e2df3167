/*
 * Represents an INSERT statement. It records the target table, an optional column list, and either
 * a value list or a source query, and pairs each target column with its value during validation.
 * Target columns are resolved lazily, from the column list or, when there is none, from every
 * non-identity column of the table. Validation requires both sides to have the same count, and it
 * keeps the resulting bindings for rewriting the statement as text.
 */
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.Interfaces;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.DQL;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op;
using SQL2DB.Op.Load;
using SQL2DB.QueryPlanning;
using SQL2DB.QueryPlanning.Plans;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SQL2DB.Language.DML
{
	internal class InsertStatement
		: DMLStatement
		, ISQLResolutionElement
	{
		/// <summary>
		/// Gets the column name list following the target table reference.
		/// </summary>
		public ColumnNameList ColumnNames
		{
			get;
			private set;
		}

		private IEnumerable<ColumnValueBinding> _pairs;
		/// <summary>
		/// Created in the constructor but computed only on the first read of Columns;
		/// ValidateColumns requires ProcedureRC to be set by then.
		/// </summary>
		private readonly Lazy<IColumnDefinition[]> _columns;
		protected IColumnDefinition[] Columns
		{
			get
			{
				return _columns.Value;
			}
		}
		private SelectStatement _query;

		public IEnumerable<ColumnValueBinding> Pairs
		{
			get
			{
				return _pairs;
			}
		}

		public DataQueryStatement Source
		{
			get;
			set;
		}

		public InsertStatement(object tablename)
		{
			SetAffectedTable(new TableAlias(tablename, TableAction.UPDATE));
			_columns = new Lazy<IColumnDefinition[]>(this.ValidateColumns);
		}

		public void SetColumns(ColumnNameList argument)
		{
			// The column list and the source can only be set while ProcedureRC is null, whereas
			// resolving columns requires it to be set, so setup must come before resolution.
			RuntimeChecking.Check(ProcedureRC == null);
			this.ColumnNames = argument;
		}

		/// <summary>
		/// Set the query to use as a source for data.
		/// </summary>
		public void SetSourceStatement(DataQueryStatement argument)
		{
			RuntimeChecking.Check(ProcedureRC == null);
			RuntimeChecking.Check(this.Source == null);
			this.Source = argument;
		}

		private IColumnDefinition[] ValidateColumns()
		{
			RuntimeChecking.Check(ProcedureRC != null);
			IColumnDefinition[] columns = null;
            if (this.ColumnNames == null)
            {
                // With no column list, a table (Id identity, A, B) targets A and B, so exactly two
                // values must be supplied.
                columns = this.AffectedTable.Table.Columns.Where(c => !c.IsIdentity).ToArray();
            }
            else
            {
                columns = this.ColumnNames.Select(this.ValidateColumn).ToArray();
            }
			return columns;
		}

		private IColumnDefinition ValidateColumn(IColumnName name)
		{
			var column = this.AffectedTable.Table.GetColumn(name.Name);
			if (column == null)
				throw new ParserException("E5015-14: column " + name.Name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " unresolved.");
			return column;
		}

		public override void Validate(ISQLResolutionContext ncschema)
		{
			if (this.ProcedureRC == null)
			{
				base.Validate(ncschema);
				Bucket[] values;
				if (this.Source != null)
				{
                    this._query = (SelectStatement)ncschema.Validate(this.Source);
                    values = this._query.Values.ToArray();
                }
                else
                {
                    // Each literal value is resolved with this statement acting as the resolution
                    // context.
                    values = Values.Select<Bucket, Bucket>(v => this.ValidateBucket(v)).ToArray();
                }
                // This check protects CreateColumnBindings, which reads values by column position.
                if (this.Columns.Length != values.Count())
                    throw new ParserException("E2619-21: INSERT statement for table " + AffectedTable.Name.SQLIDQuote() + " does not match the number of columns.");
				
				 // ToList runs the iterator immediately, so the bindings are built a single time
				 // and stored.
				 _pairs = CreateColumnBindings(values).ToList();	
			}
		}

		private IEnumerable<ColumnValueBinding> CreateColumnBindings(Bucket[] values)
		{
            int n = Columns.Length;
            for (int i = 0; i < n; i++)
            {
                var c = this.Columns[i];
                var v = values[i];
                yield return new ColumnValueBinding(c, v);
            }
        }


        protected override QueryPlanning.Plan ValidateQueryPlan()
		{
			return null;
		}

		/// <summary>
		/// When a source query is present, it allocates its variables in the same statement context
		/// after the base allocation.
		/// </summary>
		public override void AllocateVariables(StatementContext context)
		{
			base.AllocateVariables(context);
			this.Source?.AllocateVariables(context);
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			string separator = string.Empty;

			sb.Write("INSERT ");
			sb.Write(AffectedTable);
			// The column list is taken from the validated pairs, so this rewrite relies on
			// Validate having filled them.
			sb.Write(" (" + this.Pairs.Select(p => p.Column.Name).ToSeparatorList() + ")");
			if (Source == null)
			{
				sb.Write(" VALUES (");
				foreach (var p in this._pairs.Select(p => p.Value))
				{
					sb.Write(separator);
					sb.Write(p);
					separator = ", ";
				}
				sb.Write(")");
			}
			else
			{
				sb.Write(" ");
				sb.Write(Source);
			}
		}
	}
}
