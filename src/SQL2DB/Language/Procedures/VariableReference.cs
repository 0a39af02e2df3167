/*
 * Wraps a Variable as an expression node. It forwards constancy and data type to that variable and
 * writes only the variable's name when the query is rewritten.
 */
using SQL2DB.Extensions;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
namespace SQL2DB.Language.Procedures
{
	internal class VariableReference : Bucket, IQueryConstant
	{
		public Variable Variable { get; }

		public VariableReference(Variable argument)
		{
			Variable = argument;
		}

		public override string ToString() => Variable.Name;
		protected override bool GetIsConstant() => Variable.IsConstant;
		public override IDataType GetDataType() => Variable.GetDataType();

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append(Variable.Name);
		}
	}
}
