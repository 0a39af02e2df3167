/*
 * Describes a join of two table sources, with an optional ON condition. For LEFT and RIGHT joins,
 * Validate finds the tables on the nullable side and makes each of them depend on every other
 * table that the ON condition references. GetConditions merges the ON condition with the
 * conditions of both sides into one flattened AND, and the rewrite form gives back "left
 * [LEFT|RIGHT|CROSS] JOIN right ON condition".
 */
namespace SQL2DB.Language.Queries.Sources;

using Conditions;
using SQL2DB.Language.Abstract;
using SQL2DB.Extensions;
using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;

internal class JoinedTableSource : ITableSource, ISearchArgumentSource, ISQLRewriteElement, ISQLResolutionElement
{
    public Bucket? Condition { get; }

    public ITableSource Left { get; }
    public ITableSource Right { get; }
    public JoinType JoinType { get; }


    /// <summary>
    /// Left tables come before right tables, so nested joins list their tables in source order.
    /// </summary>
    public IEnumerable<ITableAlias> Tables => Left.Tables.Concat(Right.Tables);

    public JoinedTableSource(ITableSource left, ITableSource right, JoinType jointype, Bucket? condition)
    {
        this.Left = left;
        this.Right = right;
        JoinType = jointype;
        this.Condition = condition;
    }

    public void Validate(ISQLResolutionContext nc)
    {
        nc.Validate(Left);
        nc.Validate(Right);
        // Both sides are validated before the condition, so column references in ON can resolve
        // against their aliases.
        this.Condition?.Validate(nc);

        if (JoinType.HasFlag(JoinType.Outer))
        {
            // Outer joins require a condition here. This collects the distinct aliases of all
            // columns referenced anywhere in it.
            var allrefs = this.Condition!.GetSelfAndDescendants().OfType<QueryColumn>()
                .Select(c => c.Alias).Distinct();

            ITableSource outertableset;
            switch (JoinType)
            {
                // For LEFT JOIN the right side can produce null rows, so its tables are the ones
                // that depend on others.
                case JoinType.Left:
                    outertableset = this.Right;
                    break;
                case JoinType.Right:
                    outertableset = this.Left;
                    break;
                default:
                    // Any other outer type, for example a full outer join, is rejected.
                    throw new NotSupportedException($"E4200-01: join type {JoinType} was not supported.");
            }
            var outertables = new HashSet<ITableAlias>(outertableset.Tables);
            // Example: for a LEFT JOIN b ON a.x = b.y, the referenced aliases are {a, b}, the
            // outer set is {b}, and b comes to depend on {a}.
            var dependoncollection = allrefs.Where(t => outertables.Contains(t) == false);
            SetDependOn(outertableset, JoinType, dependoncollection);
        }
    }

    public ICondition GetConditions()
    {
        AllCondition condition = new();
        // Entries that are empty AllConditions, such as those from single tables, add nothing
        // because AddRelation flattens them.
        if (this.Condition != null)
            condition.AddRelation(this.Condition);
        condition.AddCondition(this.Left.GetConditions());
        condition.AddCondition(this.Right.GetConditions());
        return condition;
    }

    public IEnumerable<ISearchArgument> QuerySearchArguments()
    {
        // OfType drops a null Condition as well as sources that offer no search arguments.
        foreach (var source in new object?[] { Left, Right, Condition }.OfType<ISearchArgumentSource>())
            foreach (var item in source.QuerySearchArguments())
                yield return item;
    }

    public void GetReparseableString(IRewriteContext sb)
    {
        sb.Write(Left);

        // Other join types write no keyword, which gives a plain "JOIN".
        switch (JoinType)
        {
            case JoinType.Left:
                sb.Write(" LEFT");
                break;
            case JoinType.Right:
                sb.Write(" RIGHT");
                break;
            case JoinType.Cross:
                sb.Write(" CROSS");
                break;
        }

        sb.Write(" JOIN ");
        sb.Write(Right);
        if (Condition != null)
        {                
            sb.Write(" ON ");
            sb.Write(Condition);
        }
    }

    private void SetDependOn(ITableSource dependents, JoinType jointype, IEnumerable<ITableAlias> dependencies)
    {
        Diagnostics.RuntimeChecking.Check(jointype.HasFlag(JoinType.Outer));
        foreach (var table in dependents.Tables)
        {
            // Every outer-side table gets the outer flag and the dependency set, which
            // TableAlias.CanSelect later checks.
            table.SetJoinType(jointype);
            table.SetDependOn(dependencies);
        }
    }
}
