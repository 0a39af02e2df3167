using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Language.Relations.Abstract;
using SQL2DB.Op.Load;

namespace SQL2DB.Language.Relations;

/// <summary>
/// EXISTS (subquery): true when the subquery finds a row. Run on its own, the subquery leaves its
/// quantification result; inside the nested iteration of the outer query it holds where the
/// subquery's conditions hold for the current rows.
/// </summary>
internal class ExistsRelation : QuantifiedSubQueryRelation
{
    public ExistsRelation(DataQueryStatement select)
        : base(select)
    {
    }

    protected override void EmitCondition(StatementContext context, SubQueryStatement subquery)
    {
        var conditions = GetConditions(subquery);
        if (conditions.IsEmpty)
        {
            context.Emit(new LoadInt32(1));
        }
        else
        {
            context.Emit(conditions);
        }
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
        sb.Append("EXISTS (");
        Query.GetReparseableString(sb);
        sb.Append(")");
    }
}
