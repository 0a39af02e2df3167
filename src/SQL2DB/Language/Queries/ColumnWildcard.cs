/*
 * Stands for * in a select list: it is typed as BIT, generates the constant 1 and rewrites back to
 * *.
 */
using SQL2DB.Extensions;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Load;

namespace SQL2DB.Language.Queries;

// represents * in select clause
internal class ColumnWildcard : Bucket, IGenerateCode
{
    public override IDataType GetDataType()
    {
        return Factory.DataTypeFactory.BIT;
    }

    public void Emit(StatementContext context)
    {
        context.Emit(new LoadInt32(1));
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
        sb.Append("*");
    }
}
