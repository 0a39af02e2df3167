/*
 * Validate resolves the value, validates the query through the base relation, and then adds to the
 * query a condition that the value equals the query's first selected value.
 */
using System.Linq;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema.Operators;

namespace SQL2DB.Language.Relations;

/// <summary>
/// value IN (subquery): an EXISTS over the subquery with the condition that its one result value
/// equals the value.
/// </summary>
internal class InRelation : ExistsRelation
{
    public Bucket Value { get; private set; }

    /// <summary>
    /// This flag keeps the equality condition from being added a second time when Validate runs
    /// more than once.
    /// </summary>
    private bool _validated;

    public InRelation(Bucket value, DataQueryStatement select)
        : base(select)
    {
        Value = value;
    }

    public override void Validate(ISQLResolutionContext ns)
    {
        // The value is validated first, so the added condition holds the validated bucket.
        Value = ns.ValidateBucket(Value);
        base.Validate(ns);
        if (!_validated)
        {
            Query.AddCondition(new BinaryRelation(Value, Query.Values.First(), new CompareEqualityOperator()));
            _validated = true;
        }
    }

    public override void AllocateVariables(StatementContext context)
    {
        Value.AllocateVariables(context);
        base.AllocateVariables(context);
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
        Value.GetReparseableString(sb);
        sb.Append(" IN (");
        Query.GetReparseableString(sb);
        sb.Append(")");
    }
}
