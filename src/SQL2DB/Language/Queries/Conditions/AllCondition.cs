/*
 * Conjunction (AND) of relations that also reports search arguments. Nested AllConditions added
 * through AddRelation are flattened into one list, so an AND of an AND stays one level deep.
 */
namespace SQL2DB.Language.Queries.Conditions;

using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;
using SQL2DB.Language.Abstract;
using SQL2DB.Exceptions;

internal class AllCondition
    : Condition
    , ICondition
    , ISearchArgumentSource
{
    public AllCondition(IEnumerable<Bucket>? relations = null)
        : base(op: new LogicalANDOperator(), relations)
    {
    }

    /// <summary>
    /// Builds a new list holding the same relation objects as the other condition.
    /// </summary>
    public AllCondition(AllCondition other)
        : this(other.Relations)
    { }

    public IEnumerable<ISearchArgument> QuerySearchArguments()
    {
        // Only relations that implement ISearchArgumentSource contribute; other relations are
        // skipped silently.
        foreach (var source in this.Relations.OfType<ISearchArgumentSource>())
            foreach (var item in source.QuerySearchArguments())
                yield return item;
    }

    public override void AddRelation(Bucket relation)
    {
        // Flattens recursively: adding AND(p, AND(q, r)) stores p, q and r, and an empty
        // AllCondition adds nothing.
        if (relation is AllCondition allcondition)
        {
            foreach(var child in allcondition.Relations)
                AddRelation(child);
        }
        else
        {
            base.AddRelation(relation);
        }
    }

    public void AddCondition(ICondition condition)
    {
        // An ICondition that is not a Bucket cannot be stored and raises NotSupportedException
        // with code E4200-05.
        if (condition is Bucket bucket)
            AddRelation(bucket);
        else
            throw new NotSupportedException($"E4200-05: condition [{condition}] was not accepted.");
    }
}
