/*
 * Represents a table column: its owning table, its position, and its nullability, identity and
 * inline primary key flags. The data type is kept by the base class and exposed through
 * IColumnDefinition.DataType. ToString and GetReparseableString both render the table-qualified
 * name, so Table must be set before either is called.
 */
using System;
using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.PhysicalSchema;
using SQL2DB.Language.Statements;
using SQL2DB.Language.DML;


namespace SQL2DB.Language.Schemas
{
    internal class ColumnDefinition : NamedObject, SQL2DB.LogicalSchema.IColumnDefinition, IColumn
    {
        public ITableDefinition Table { get; set; }

        public int ColumnId { get; set; }

        public bool IsNullable { get; set; }

        public bool IsIdentity { get; set; }

        public bool IsInlinePrimaryKey { get; set; }

        public ColumnDefinition(string name, IDataType datatype)
            : base(name, datatype)
        {
            // This check runs after the base constructor, and a null type still stops construction
            // with ArgumentNullException.
            if (datatype == null)
            {
                throw new ArgumentNullException("datatype");
            }
        }

        public override string ToString()
        {
            return "COLUMN[" + this.Table.Name + "." + Name + "]";
        }

        IDataType IColumnDefinition.DataType
        {
            get { return this.BucketDataType; }
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            // Table and column are identifier-quoted separately, giving table.column in
            // reparseable SQL.
            sb.Write(this.Table.Name.SQLIDQuote() + "." + Name.SQLIDQuote());
        }

        /// <summary>
        /// Table is compared by reference, and the name with ordinal, case-sensitive string
        /// equality.
        /// </summary>
        public bool IsSameColumn(IColumn other)
        {
            return (other.Table == this.Table && other.Name.Equals(Name));
        }
    }
}
