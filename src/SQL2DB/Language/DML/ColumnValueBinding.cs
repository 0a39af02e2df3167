using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.QueryPlanning;
using System;
using System.Linq;

namespace SQL2DB.Language.DML
{
	/// <summary>
	/// Defines a pair that consists of a column and a value. 
	/// This object is used for INSERT and UPDATE statements.
	/// </summary>
	internal class ColumnValueBinding
		: Bucket
		, ISQLResolutionElement
		, IGenerateCode
	{
		/// <summary>
		/// Gets the definition for this binding.
		/// </summary>
		public IColumnDefinition Column
		{
			get;
			private set;
		}
		/// <summary>
		/// Get the name for this binding.
		/// </summary>
		private Object ColumnName
		{
			get;
		}

        /// <summary>
        /// Get or set the value expression.
        /// </summary>
        public Bucket Value
        {
            get;
            set;
        }

		/// <summary>
		/// The argument is either a resolved column definition or a name that Validate resolves
		/// later; exactly one of Column and ColumnName is set here.
		/// </summary>
		public ColumnValueBinding(object argument, Bucket value)
		{
			var c = argument as IColumnDefinition;
			if (c != null)
			{
				Column = c;
			}
			else
			{
				ColumnName = argument;
			}
			Value = value;
		}

		public override IDataType GetDataType()
		{
			return Value?.GetDataType();
		}


		/// <summary>
		/// Writes "column = value" for SET lists, or only the part that is present.
		/// </summary>
		public override void GetReparseableString(IRewriteContext sb)
		{
            if (Column != null && Value != null)
            {
				sb.Write(Column);
                sb.Append(" = ");
                sb.Write(Value);
            }
			else if (Column != null)
			{
				sb.Write(Column);
			}
            else if (Value != null)
            {
                sb.Write(Value);
            }
		}

		/// <summary>
		/// A name that cannot be resolved fails here, so Column is never null once validation
		/// returns.
		/// </summary>
		public override void Validate(ISQLResolutionContext nc)
		{
			Column = Column ?? nc.GetColumnDefinition(this.ColumnName);
			if (Column == null)
				throw new ParserException("E5015-13: column [" + this.ColumnName + "] unresolved.");
			this.Value = nc.ValidateBucket(Value);
		}

        /// <summary>
        /// Only the value is emitted; the target column is taken from Column by the caller.
        /// </summary>
        public void Emit(StatementContext context)
        {
            context.Emit(Value);
        }
	}
}
