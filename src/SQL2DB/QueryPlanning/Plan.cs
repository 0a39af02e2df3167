/*
 * Plan steps form a chain through PreviousStep, such as Sorting over Aggregation over an
 * iteration. Step<T> walks from this step back toward the first one and returns the nearest step
 * of type T, or null if there is none. AllocateVariables runs the base allocation and then
 * recurses down the chain.
 */
using System.Runtime.CompilerServices;
using SQL2DB.Language;

namespace SQL2DB.QueryPlanning;

internal abstract class Plan : Bucket
{
    public abstract Plan PreviousStep { get; }

    public abstract string ToDebugString();

    public T Step<T>() where T : Plan
    {
        T step = null;
        Plan current = this;
        do
        {
            if (current is T result)
            {
                step = result;
                break;
            }
            current = current.PreviousStep;
        } while (current != null);

        return step;
    }

    public override void AllocateVariables(StatementContext context)
    {
        base.AllocateVariables(context);
        PreviousStep?.AllocateVariables(context);
    }
}
