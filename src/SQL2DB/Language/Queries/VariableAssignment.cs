/*
 * Assigns the value of an expression to a variable inside a query, as "name = value". Validate
 * resolves the variable, replaces the value with its validated form and gives the assignment the
 * variable's data type. It also records whether the two type IDs differ, so Emit runs after
 * Validate: it pushes the value, converts it when needed and stores it.
 */
namespace SQL2DB.Language.Queries;

using SQL2DB.Diagnostics;
using SQL2DB.LogicalSchema;
using Common;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Procedures;
using SQL2DB.Op.Variables;
using SQL2DB.Op.Stack;

internal class VariableAssignment
    : Bucket
    , Abstract.IBucketContainer
    , IGenerateCode
{
    private VariableReference _vref;
    public Bucket Value { get; private set; }
    public IVariable Variable => this._vref.Variable;
    private bool _conversionrequired;

    /// <summary>
    /// An assignment counts as an aggregate result when its value does.
    /// </summary>
    public override bool IsAggregateResult => Value.IsAggregateResult;

    public VariableAssignment(VariableReference vref, Bucket value)
    {
        this._vref = vref;
        this.Value = value;
    }

    IEnumerable<Bucket> Abstract.IBucketContainer.GetDescendants()
    {
        yield return Value;
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
        sb.Append(this.Variable.Name);
        sb.Append(" = ");
        this.Value.GetReparseableString(sb);
    }

    public override void Validate(ISQLResolutionContext ns)
    {
        ns.Validate(this._vref);
        // ValidateBucket may hand back a different bucket, so the stored value is replaced.
        this.Value = ns.ValidateBucket(this.Value);
        // Only type IDs are compared. For example, an INT value assigned to a variable of another
        // type ID makes Emit add a ConvertValue.
        this._conversionrequired = this.Value.BucketDataType.TypeID != this.Variable.DataType.TypeID;
        SetDataType(this.Variable.DataType);
    }

    public override void AllocateVariables(StatementContext context)
    {
        // The target variable allocates nothing here; only the value's own variables are
        // allocated.
        Value.AllocateVariables(context);
    }

    public void Emit(StatementContext context)
    {
        context.Emit(Value);
        if (this._conversionrequired)
            context.Emit(new ConvertValue(this.Variable.DataType));
        context.Emit(new VariableSet(this.Variable));
    }
}
