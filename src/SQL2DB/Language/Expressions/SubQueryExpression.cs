using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// A select of one value used as a value, "(SELECT x FROM ...)"; the query's code leaves its
    /// result on the stack (NULL when it finds no row).
    /// </summary>
    internal class SubQueryExpression : Bucket, IGenerateCode
    {
        public DataQueryStatement Query { get; }

        public SubQueryExpression(DataQueryStatement query)
        {
            Query = query;
        }

        public override IDataType GetDataType() => Query.GetDataType();

        public override void Validate(ISQLResolutionContext nc)
        {
            Query.Validate(nc);
        }

        public override void AllocateVariables(StatementContext context)
        {
            Query.AllocateVariables(context);
        }

        public void Emit(StatementContext context)
        {
            context.Emit(Query);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("(");
            Query.GetReparseableString(sb);
            sb.Append(")");
        }
    }
}
