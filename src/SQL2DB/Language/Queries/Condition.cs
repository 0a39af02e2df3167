/*
 * Base for conditions that join a list of boolean buckets with a single operator. Relations are
 * validated, given variables and emitted in list order, and Emit builds a left-to-right chain of
 * BIT operations on the stack. The rewrite form places the operator between the relations with
 * spaces, and the whole condition counts as constant only when every relation is constant.
 */
namespace SQL2DB.Language.Queries;

using Common;
using SQL2DB.Diagnostics;
using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;
using SQL2DB.Language.Abstract;
using SQL2DB.Op.Stack;
using System.Numerics;
using SQL2DB.Factory;
using SQL2DB.Extensions;

internal abstract class Condition : Bucket, IGenerateCode, ISQLResolutionElement, Abstract.IBucketContainer
{
    /// <summary>
    /// Null entries are refused both in the constructor and in AddRelation.
    /// </summary>
    private readonly List<Bucket> _relations;

    public bool IsEmpty
        => _relations.Count == 0;

    public IEnumerable<Bucket> Relations => _relations;
    public Operator Operator { get; }

    protected Condition(Operator op, IEnumerable<Bucket>? relations = null)
    {
        this.Operator = op ?? throw new ArgumentNullException(nameof(op));
        this._relations = new List<Bucket>();
        if (relations != null)
        {
            // The relations given to the constructor go straight into the list; subclasses that
            // override AddRelation do not see them.
            RuntimeChecking.Check(relations.Any(r => r is null) == false);
            this._relations.AddRange(relations);
        }
    }

    IEnumerable<Bucket> Abstract.IBucketContainer.GetDescendants()
        => Relations;

    public virtual void AddRelation(Bucket argument)
    {
        RuntimeChecking.Check(argument is not null);
        this._relations.Add(argument);
    }

    public override void Validate(Abstract.ISQLResolutionContext nc)
    {
        foreach (Bucket cond in this._relations)
            nc.Validate(cond);
    }

    /// <summary>
    /// Requires at least one relation, because First throws on an empty list. For relations a, b, c
    /// it emits a, b, OP, c, OP, which evaluates as (a OP b) OP c.
    /// </summary>
    public void Emit(StatementContext context)
    {
        var first = this._relations.First();
        context.Emit(first);
        foreach (Bucket cond in this._relations.Skip(1))
        {
            context.Emit(cond);
            context.Emit(new BinaryOperation(this.Operator, DataTypeFactory.BIT));
        }
    }

    public override void AllocateVariables(StatementContext context)
    {
        foreach (Bucket cond in this._relations)
            cond.AllocateVariables(context);
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
        var enumer = this._relations.GetEnumerator();
        // An empty condition renders as nothing.
        if (enumer.MoveNext() == false)
            return;
        sb.Write(enumer.Current);
        while (enumer.MoveNext())
        {
            sb.Append(" ");
            sb.Append(this.Operator.GetReparseableString());
            sb.Append(" ");
            sb.Write(enumer.Current);
        }
    }

    // ICellContent Implementation
    public override IDataType GetDataType()
        => DataTypeFactory.BIT;

    /// <summary>
    /// All returns true on an empty list, so an empty condition counts as constant.
    /// </summary>
    protected override bool GetIsConstant()
        => this.Relations.All(r => r.IsConstant);
}
