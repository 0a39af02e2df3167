/*
 * Base for subquery relations. It merges the subquery's own condition with the condition of every
 * table source of the query into one AllCondition. The relation counts as constant exactly when
 * the query's condition does.
 */
using System.Linq;
using SQL2DB.Language.Queries.Conditions;
using SQL2DB.Language.Relations.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Relations.Abstract;

internal abstract class QuantifiedSubQueryRelation : SubQueryRelation
{
    protected AllCondition GetConditions(SubQueryStatement subquery)
    {
        // The subquery's own condition goes in first; the source conditions follow in the order of
        // the sources.
        AllCondition result = new AllCondition(subquery.Condition);

        // add all those conditions from all those table sources.
        foreach (ICondition c in this.Query.Sources.Select(s => s.GetConditions()))
        {
            result.AddCondition(c);
        }

        return result;
    }

    protected override bool GetIsConstant()
    {
        return this.Query.Condition.IsConstant;
    }

    protected QuantifiedSubQueryRelation(DataQueryStatement select) 
        : base(select)
    {
    }
}
